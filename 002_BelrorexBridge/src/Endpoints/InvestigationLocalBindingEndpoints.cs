/*
 * Exposes four routes for managing local Investigation bindings: bind (PUT), resolve (POST),
 * preview a rerun plan (POST) and unbind (DELETE). Every handler first checks the Available gate.
 * If the gate passes, the handler delegates to the shared InvestigationLocalBindingStore and turns
 * its outcome into an ApiResponse envelope. If the gate fails, the handler answers 404 without
 * touching the store.
 */
using System.Net;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Services.Investigations;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Endpoints;

public static class InvestigationLocalBindingEndpoints
{
    /// <summary>
    /// Extends the given route group and returns it, so the routes take on the group's prefix and
    /// can be chained.
    /// </summary>
    public static RouteGroupBuilder MapInvestigationLocalBindingEndpoints(this RouteGroupBuilder group)
    {
        // The declared 400 covers the invalid and refused error codes that Result maps to Bad
        // Request. Any other store error still becomes 409 even though it is not declared here.
        group.MapPut("/investigations/local-bindings/{handle}", (
                string handle,
                InvestigationLocalBindingRequest request,
                HttpContext context,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                [FromServices] InvestigationLocalBindingStore store) =>
            Available(context, configuration)
                ? Result(store.Bind(handle, request))
                : Unavailable<InvestigationBindingStatus>())
            .WithName("BindLocalInvestigation")
            .WithTags("Investigations")
            .Produces<ApiResponse<InvestigationBindingStatus>>(200)
            .Produces<ApiResponse<InvestigationBindingStatus>>(400);

        group.MapPost("/investigations/local-bindings/{handle}/resolve", (
                string handle,
                InvestigationBindingExpectationRequest request,
                HttpContext context,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                [FromServices] InvestigationLocalBindingStore store) =>
            Available(context, configuration)
                ? Result(store.Resolve(handle, request))
                : Unavailable<InvestigationResolvedBinding>())
            .WithName("ResolveLocalInvestigation")
            .WithTags("Investigations")
            .Produces<ApiResponse<InvestigationResolvedBinding>>(200)
            .Produces<ApiResponse<InvestigationResolvedBinding>>(409);

        group.MapPost("/investigations/local-bindings/{handle}/rerun-plans", (
                string handle,
                InvestigationRerunPlanRequest request,
                HttpContext context,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                [FromServices] InvestigationLocalBindingStore store) =>
            Available(context, configuration)
                ? Result(store.CreateRerunPlan(handle, request))
                : Unavailable<InvestigationRerunPlan>())
            .WithName("PreviewLocalInvestigationRerun")
            .WithTags("Investigations")
            .Produces<ApiResponse<InvestigationRerunPlan>>(200)
            .Produces<ApiResponse<InvestigationRerunPlan>>(409);

        // Unbind returns a plain status rather than a Result, so an available Bridge always
        // answers 200 here. That holds even when nothing was bound under the handle.
        group.MapDelete("/investigations/local-bindings/{handle}", (
                string handle,
                HttpContext context,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                [FromServices] InvestigationLocalBindingStore store) =>
            Available(context, configuration)
                ? Results.Ok(ApiResponse<InvestigationBindingStatus>.Ok(store.Unbind(handle)))
                : Unavailable<InvestigationBindingStatus>())
            .WithName("UnbindLocalInvestigation")
            .WithTags("Investigations")
            .Produces<ApiResponse<InvestigationBindingStatus>>(200);

        return group;
    }

    /// <summary>
    /// Reads configuration and the caller's address on every request, so changing the flag or
    /// settings takes effect without remapping the routes.
    /// </summary>
    private static bool Available(HttpContext context, Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        IsAvailable(
            configuration["BELROREX_INVESTIGATION_LOCAL_BINDINGS_ENABLED"],
            configuration["PORT"],
            configuration.GetValue("Bridge:ListenAll", false),
            context.Connection.RemoteIpAddress);

    internal static bool IsAvailable(string? enabled, string? platformPort, bool listenAll, IPAddress? remoteAddress) =>
        string.Equals(enabled, "true", StringComparison.Ordinal) &&
        string.IsNullOrWhiteSpace(platformPort) &&
        !listenAll &&
        (remoteAddress is null || IPAddress.IsLoopback(remoteAddress));

    /// <summary>
    /// Uses the same 404 status and NOT_FOUND-style code as a missing binding, so a disabled
    /// feature and a missing binding look alike to the client.
    /// </summary>
    private static IResult Unavailable<T>() =>
        Results.Json(
            ApiResponse<T>.Fail("NOT_FOUND", "Local Investigation bindings are unavailable on this Bridge."),
            statusCode: StatusCodes.Status404NotFound);

    private static IResult Result<T>(Belrorex.Core.Result<T> result)
    {
        if (result.IsSuccess) return Results.Ok(ApiResponse<T>.Ok(result.Value));
        // Only the three listed codes get specific statuses. Every other error code, including
        // unknown ones, falls through to 409 Conflict.
        var status = result.Error.Code switch
        {
            "INVESTIGATION_BINDING_NOT_FOUND" => StatusCodes.Status404NotFound,
            "INVESTIGATION_BINDING_INVALID" or "INVESTIGATION_OPERATION_REFUSED" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status409Conflict
        };
        // Keeps the store's error code and message in the failure envelope, so clients see the
        // original code alongside the mapped status.
        return Results.Json(ApiResponse<T>.Fail(result.Error.Code, result.Error.Message), statusCode: status);
    }
}
