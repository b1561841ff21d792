/*
 * Registers the HTTP routes under /loft/intelligence on a route group that the caller supplies.
 * Each handler gets a service from dependency injection, awaits one or two calls, and wraps the
 * result in the ApiResponse envelope. Status, profile, report, accuracy, alert, health, consent
 * and query routes go to IIntelligenceService. Deletion and export go to IDataGovernanceService,
 * and quality metrics go to IDataQualityMonitor. A missing single item returns 404 with code
 * NOT_FOUND, and a blank export path returns 400 with VALIDATION_ERROR. The class holds no state,
 * and one call to MapIntelligenceEndpoints adds every route.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Endpoints;
using Belrorex.Loft.Intelligence.Admin;

namespace Belrorex.Bridge.Endpoints;

public static class IntelligenceEndpoints
{
    /// <summary>
    /// Extension method that adds every route to the given group and returns that same group, so
    /// the routes also get any prefix or conventions set on the group.
    /// </summary>
    public static RouteGroupBuilder MapIntelligenceEndpoints(this RouteGroupBuilder group)
    {
        // ── Status ──
        group.MapGet("/loft/intelligence/status", async ([FromServices] IIntelligenceService service) =>
        {
            var status = await service.GetPipelineStatusAsync();
            return Results.Ok(ApiResponse<IntelligencePipelineStatus>.Ok(status));
        });

        // ── Crowd-Sourced Profiles ──
        group.MapGet("/loft/intelligence/profiles", async ([FromServices] IIntelligenceService service) =>
        {
            var profiles = await service.GetProfilesAsync();
            return Results.Ok(ApiResponse<IReadOnlyList<CrowdSourcedProfileSummary>>.Ok(profiles));
        });

        group.MapGet("/loft/intelligence/profiles/{vendor}", async (string vendor, [FromServices] IIntelligenceService service) =>
        {
            var profile = await service.GetProfileAsync(vendor);
            // A null from the service is the only not-found signal, and the vendor segment is put
            // into the error message exactly as it was received.
            if (profile is null) return Results.NotFound(ApiResponse<CrowdSourcedProfileDetail>.Fail("NOT_FOUND", $"No crowd-sourced profile found for vendor '{vendor}'"));
            return Results.Ok(ApiResponse<CrowdSourcedProfileDetail>.Ok(profile));
        });

        // ── Impact Reports ──
        group.MapGet("/loft/intelligence/impact-reports", async ([FromQuery] string? vendor, [FromQuery] string? severity, [FromServices] IIntelligenceService service) =>
        {
            // Both filters are optional query parameters; when one is left out of the URL it
            // reaches the service as null.
            var reports = await service.GetImpactReportsAsync(vendor, severity);
            return Results.Ok(ApiResponse<IReadOnlyList<UpgradeImpactReport>>.Ok(reports));
        });

        group.MapGet("/loft/intelligence/impact-reports/{id}", async (string id, [FromServices] IIntelligenceService service) =>
        {
            var report = await service.GetImpactReportAsync(id);
            if (report is null) return Results.NotFound(ApiResponse<UpgradeImpactReport>.Fail("NOT_FOUND", $"Impact report '{id}' not found"));
            return Results.Ok(ApiResponse<UpgradeImpactReport>.Ok(report));
        });

        // ── Validation Accuracy ──
        group.MapGet("/loft/intelligence/accuracy", async ([FromQuery] string? vendor, [FromQuery] string? ruleId, [FromServices] IIntelligenceService service) =>
        {
            var scores = await service.GetAccuracyScoresAsync(vendor, ruleId);
            return Results.Ok(ApiResponse<IReadOnlyList<ValidationAccuracyScore>>.Ok(scores));
        });

        // ── Proactive Alerts ──
        group.MapGet("/loft/intelligence/proactive-alerts", async ([FromServices] IIntelligenceService service) =>
        {
            var alerts = await service.GetProactiveAlertsAsync();
            return Results.Ok(ApiResponse<IReadOnlyList<ProactiveAlert>>.Ok(alerts));
        });

        // ── Network Health ──
        group.MapGet("/loft/intelligence/network-health", async ([FromServices] IIntelligenceService service) =>
        {
            var health = await service.GetNetworkHealthAsync();
            return Results.Ok(ApiResponse<NetworkHealthSummary>.Ok(health));
        });

        // ── Consent Management ──
        group.MapPut("/loft/intelligence/consent", async (ConsentUpdate update, [FromServices] IIntelligenceService service) =>
        {
            // UpdateConsentAsync returns nothing, so the status is read again afterwards and the
            // reply shows the pipeline state after the consent change; reading it first would
            // return the old state.
            await service.UpdateConsentAsync(update);
            var status = await service.GetPipelineStatusAsync();
            return Results.Ok(ApiResponse<IntelligencePipelineStatus>.Ok(status));
        });

        // This route takes no identifier and no body, so the governance service alone decides what
        // gets deleted.
        group.MapDelete("/loft/intelligence/data", async ([FromServices] IDataGovernanceService governance) =>
        {
            var result = await governance.RequestDeletionAsync();
            return Results.Ok(ApiResponse<DeletionResult>.Ok(result));
        });

        group.MapPost("/loft/intelligence/export", async (ExportRequest request, [FromServices] IDataGovernanceService governance) =>
        {
            // A path made only of whitespace counts as missing, so "   " gives 400. A body that
            // leaves out outputPath also fails here, because the property defaults to an empty
            // string.
            if (string.IsNullOrWhiteSpace(request.OutputPath))
                return Results.BadRequest(ApiResponse<ExportResult>.Fail("VALIDATION_ERROR", "outputPath is required"));

            var result = await governance.ExportTelemetryAsync(request.OutputPath);
            return Results.Ok(ApiResponse<ExportResult>.Ok(result));
        });

        // ── Query ──
        group.MapGet("/loft/intelligence/query", async (
            [FromQuery] string? vendor,
            [FromQuery] string? version,
            [FromQuery] string? deviationType,
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate,
            [FromServices] IIntelligenceService service) =>
        {
            // Each query parameter is copied as it is; any that is absent, including either date,
            // stays null in the query object that QueryAsync receives.
            var query = new IntelligenceQuery
            {
                Vendor = vendor,
                Version = version,
                DeviationType = deviationType,
                FromDate = fromDate,
                ToDate = toDate
            };
            var result = await service.QueryAsync(query);
            return Results.Ok(ApiResponse<IntelligenceQueryResult>.Ok(result));
        });

        // ── Data Quality ──
        group.MapGet("/loft/intelligence/admin/quality", async ([FromServices] IDataQualityMonitor monitor) =>
        {
            var metrics = await monitor.GetMetricsAsync();
            return Results.Ok(ApiResponse<DataQualityMetrics>.Ok(metrics));
        });

        return group;
    }
}

/// <summary>
/// JSON body for the export route. OutputPath starts as an empty string rather than null, so a
/// missing property is caught by the blank-path check.
/// </summary>
public record ExportRequest
{
    public string OutputPath { get; init; } = string.Empty;
}
