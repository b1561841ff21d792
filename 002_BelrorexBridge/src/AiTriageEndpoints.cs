/*
 * Registers four POST routes on the caller's route group for message triage, failure-pattern
 * analysis, summary generation and a vendor upgrade check. The first three share one flow. The
 * request body goes to the injected triage service. On success, one metering event is recorded and
 * the value is returned as 200 inside an ApiResponse. On failure, a 400 carries a fixed error code
 * and the service's error message. The upgrade check bypasses both the triage service and
 * metering.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Loft.AI;
using System.Text.Json;

namespace Belrorex.Bridge;

public static class AiTriageEndpoints
{
    public static RouteGroupBuilder MapAiTriageEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/loft/triage", async (
            [FromBody] TriageRequest request,
            [FromServices] ILoftAiTriageService triageService,
            [FromServices] IUsageMeteringService metering) =>
        {
            // Metering is reached only after a successful result, so a failed triage records no
            // usage event.
            var result = await triageService.TriageMessageAsync(request);
            if (result.IsSuccess)
            {
                // Record AI token usage event
                await metering.RecordEventAsync("ai_tokens_used", 1,
                    JsonSerializer.Serialize(new { type = "ai_triage" }));
                return Results.Ok(ApiResponse<TriageResult>.Ok(result.Value));
            }
            return Results.BadRequest(ApiResponse<TriageResult>.Fail("TRIAGE_ERROR", result.Error.Message));
        });

        group.MapPost("/loft/patterns", async (
            [FromBody] PatternAnalysisRequest request,
            [FromServices] ILoftAiTriageService triageService,
            [FromServices] IUsageMeteringService metering) =>
        {
            var result = await triageService.AnalyzeFailurePatternsAsync(request);
            if (result.IsSuccess)
            {
                // The quantity is 1 per successful call, not a real token count. The serialized
                // tag, e.g. {"type":"ai_patterns"}, is what tells the three endpoints' events
                // apart.
                await metering.RecordEventAsync("ai_tokens_used", 1,
                    JsonSerializer.Serialize(new { type = "ai_patterns" }));
                return Results.Ok(ApiResponse<PatternAnalysis>.Ok(result.Value));
            }
            return Results.BadRequest(ApiResponse<PatternAnalysis>.Fail("PATTERN_ERROR", result.Error.Message));
        });

        group.MapPost("/loft/summary", async (
            [FromBody] SummaryRequest request,
            [FromServices] ILoftAiTriageService triageService,
            [FromServices] IUsageMeteringService metering) =>
        {
            var result = await triageService.GenerateSummaryAsync(request);
            if (result.IsSuccess)
            {
                await metering.RecordEventAsync("ai_tokens_used", 1,
                    JsonSerializer.Serialize(new { type = "ai_summary" }));
                return Results.Ok(ApiResponse<string>.Ok(result.Value));
            }
            return Results.BadRequest(ApiResponse<string>.Fail("SUMMARY_ERROR", result.Error.Message));
        });

        // This handler reuses the pattern-analysis request type but reads only its ErrorHistory.
        // It is synchronous and has no 400 branch.
        group.MapPost("/loft/upgrade-check", (
            [FromBody] PatternAnalysisRequest request,
            [FromServices] IUpgradeDetector upgradeDetector) =>
        {
            var upgrade = upgradeDetector.Detect(request.ErrorHistory);
            // When nothing is detected the response is still 200, carrying a plain message string
            // instead of an UpgradeDetectionResult, so clients receive one of two payload shapes.
            if (upgrade is null)
            {
                return Results.Ok(ApiResponse<string>.Ok("No vendor upgrade detected."));
            }
            return Results.Ok(ApiResponse<UpgradeDetectionResult>.Ok(upgrade));
        });

        return group;
    }
}
