using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.Direct;
using Belrorex.Loft.Data;
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// The Foundry-clone routes (ADR-062) under <c>/foundry</c>: interface groups, metrics,
/// message corpus, message templates, installed package history and cohort documents, through
/// <see cref="IFoundryCloneService"/>.
/// </summary>
public static class FoundryCloneEndpoints
{
    /// <summary>Maps the <c>/foundry</c> routes.</summary>
    public static IEndpointRouteBuilder MapFoundryCloneEndpoints(IEndpointRouteBuilder app)
    {
        var foundry = app.MapGroup("/foundry");

        foundry.MapGet("/groups", async ([FromServices] IFoundryCloneService service, CancellationToken ct) =>
                ApiResults.FromResult(await service.GetGroupsAsync(ct)))
            .Produces<ApiResponse<IReadOnlyList<InterfaceGroupView>>>();

        foundry.MapGet("/metrics", async (int? hours, [FromServices] IFoundryCloneService service) =>
            hours is <= 0
                ? ApiResults.BadRequest("INVALID_PARAMETER", "hours must be positive.")
                : Results.Ok(ApiResponse<MetricsView>.Ok(await service.GetMetricsAsync(TimeSpan.FromHours(hours ?? 24)))))
            .Produces<ApiResponse<MetricsView>>();

        foundry.MapGet("/corpus/{interfaceId:guid}", async (
                Guid interfaceId, string? messageType, int? limit, [FromServices] IFoundryCloneService service, CancellationToken ct) =>
            limit is <= 0
                ? ApiResults.BadRequest("INVALID_PARAMETER", "limit must be positive.")
                : ApiResults.FromResult(await service.GetCorpusAsync(interfaceId, messageType, limit ?? 100, ct)))
            .Produces<ApiResponse<IReadOnlyList<MessageRecord>>>();

        foundry.MapPost("/templates/extract", async (ExtractTemplateRequest request, [FromServices] IFoundryCloneService service) =>
            string.IsNullOrWhiteSpace(request.Message)
                ? ApiResults.BadRequest("INVALID_REQUEST", "A message is required.")
                : ApiResults.FromResult(await service.ExtractTemplateAsync(request.Message)))
            .Produces<ApiResponse<MessageTemplateRecord>>();

        foundry.MapGet("/packages/{contextId}/history", (string contextId, [FromServices] IFoundryCloneService service) =>
                ApiResults.FromResult(service.GetPackageHistory(contextId)))
            .Produces<ApiResponse<IReadOnlyList<PackageHistoryEntry>>>();

        foundry.MapGet("/cohorts/{cohortId}/documents", async (
                string cohortId, [FromServices] IFoundryCloneService service, CancellationToken ct) =>
                Results.Ok(ApiResponse<IReadOnlyList<CohortDocument>>.Ok(await service.GetCohortDocumentsAsync(cohortId, ct))))
            .Produces<ApiResponse<IReadOnlyList<CohortDocument>>>();

        foundry.MapGet("/cohort-documents/{documentId}", async (
                string documentId, [FromServices] IFoundryCloneService service, CancellationToken ct) =>
                await service.GetCohortDocumentAsync(documentId, ct) is { } document
                    ? Results.Ok(ApiResponse<CohortDocument>.Ok(document))
                    : ApiResults.NotFound($"No cohort document '{documentId}'."))
            .Produces<ApiResponse<CohortDocument>>();

        return app;
    }
}
