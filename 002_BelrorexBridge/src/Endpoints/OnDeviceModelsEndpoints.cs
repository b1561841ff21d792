/*
 * Exposes three HTTP endpoints on a route group for on-device models. The catalog endpoint lists
 * only models whose runtime counts as Ollama and pairs them with a recommendation for this
 * machine. The status endpoint reports whether the runtime is reachable and which tags are pulled.
 * The pull endpoint downloads and activates one model. Services are injected per request, every
 * reply is wrapped in ApiResponse, and listing failures degrade to empty lists rather than errors.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.ModelManagement;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Endpoints;

public static class OnDeviceModelsEndpoints
{
    /// <summary>
    /// Returns the same group, so mapping calls can be chained.
    /// </summary>
    public static RouteGroupBuilder MapOnDeviceModelsEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/ai/models/catalog", async (
            [FromServices] IModelManagementService models,
            [FromServices] IOnDeviceModelRecommender recommender,
            CancellationToken cancellationToken) =>
        {
            var modelResult = await models.ListAvailableModelsAsync(cancellationToken);
            // A failed model listing gives an empty Models list, and the recommendation is still
            // computed and returned.
            var bundled = modelResult.IsSuccess
                ? modelResult.Value.Where(m => OnDeviceModelCatalog.IsOllamaRuntime(m.Runtime)).ToList()
                : new List<ModelMetadata>();

            var recommendation = await recommender.RecommendForThisMachineAsync(cancellationToken);
            return Results.Ok(ApiResponse<OnDeviceCatalogResponse>.Ok(new OnDeviceCatalogResponse
            {
                Models = bundled,
                Recommendation = recommendation,
            }));
        });

        group.MapGet("/ai/models/status", async (
            [FromServices] IOllamaModelPuller puller,
            [FromServices] IOnDeviceModelRecommender recommender,
            CancellationToken cancellationToken) =>
        {
            // The three calls are awaited one after another, not in parallel.
            var available = await puller.IsAvailableAsync(cancellationToken);
            var tags = await puller.ListPulledTagsAsync(cancellationToken);
            var recommendation = await recommender.RecommendForThisMachineAsync(cancellationToken);

            return Results.Ok(ApiResponse<OnDeviceStatusResponse>.Ok(new OnDeviceStatusResponse
            {
                OllamaAvailable = available,
                PulledTags = tags.IsSuccess ? tags.Value : [],
                Recommendation = recommendation,
            }));
        });

        group.MapPost("/ai/models/pull", async (
            OnDeviceModelPullRequest request,
            [FromServices] IOnDeviceModelSetup setup,
            CancellationToken cancellationToken) =>
        {
            // Empty or whitespace-only ids get a 400 before the setup service is called.
            if (string.IsNullOrWhiteSpace(request.ModelId))
            {
                return Results.BadRequest(
                    ApiResponse<Belrorex.Core.Domain.Intelligence.ModelInfo>.Fail(
                        "VALIDATION_ERROR", "modelId is required"));
            }

            // No progress callback is passed, so the request completes only once the pull and
            // activation finish or fail.
            var result = await setup.PullAndActivateAsync(
                request.ModelId, progress: null, cancellationToken);

            if (result.IsSuccess)
            {
                return Results.Ok(ApiResponse<ModelInfo>.Ok(result.Value));
            }

            // A pull failure still returns HTTP 200, so clients must check the failure code in the
            // ApiResponse body.
            return Results.Ok(ApiResponse<ModelInfo>.Fail(
                MapPullErrorCode(result.Error), result.Error.Message));
        });

        return group;
    }

    /// <summary>
    /// Only ONDEVICE_RUNTIME_OFFLINE passes through unchanged, and any other code becomes
    /// PULL_FAILED.
    /// </summary>
    private static string MapPullErrorCode(Core.Error error) => error.Code switch
    {
        "ONDEVICE_RUNTIME_OFFLINE" => "ONDEVICE_RUNTIME_OFFLINE",
        _ => "PULL_FAILED",
    };
}
