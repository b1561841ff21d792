using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// MCP tool-usage counters and the Tool Placement Review
/// query. Part of the distill endgame measurement layer.
///
/// <para>The counters are workspace fleet telemetry — the same consent class
/// as session health and recap telemetry. The
/// consent gate checks the workspace <c>productivity_tracking</c> flag and
/// logs every decision. The reach report, by contrast, is a belrorex-internal
/// aggregate and is not consent-gated.
/// </para>
/// </summary>
public static class ToolUsageEndpoints
{
    /// <summary>Query default window (the 90-day audit window).</summary>
    internal const int DefaultSinceDays = 90;

    /// <summary>
    /// Registers tool-usage ingest and the reach report. Only ingest passes through the consent
    /// gate.
    /// </summary>
    public static RouteGroupBuilder MapToolUsageEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/telemetry/tool-usage", async (
                ToolUsageEventRequest request,
                [Microsoft.AspNetCore.Mvc.FromServices] IToolUsageCounters counters,
                [Microsoft.AspNetCore.Mvc.FromServices] IToolUsageConsentGate consent) =>
            {
                if (string.IsNullOrWhiteSpace(request.ToolName))
                {
                    return Results.BadRequest(
                        ApiResponse<ToolUsageEventResponse>.Fail("VALIDATION_ERROR", "toolName is required"));
                }

                if (string.IsNullOrWhiteSpace(request.SessionId))
                {
                    return Results.BadRequest(
                        ApiResponse<ToolUsageEventResponse>.Fail("VALIDATION_ERROR", "sessionId is required"));
                }

                // Null becomes the empty string, then the value is trimmed and lowercased before
                // the lookup and stored in that form, so " Call " is accepted and recorded as
                // "call". The error texts list the allowed values by hand and must stay in step
                // with ToolUsageVocab.
                var kind = (request.Kind ?? string.Empty).Trim().ToLowerInvariant();
                var outcome = (request.Outcome ?? string.Empty).Trim().ToLowerInvariant();
                if (!ToolUsageVocab.Kinds.Contains(kind))
                {
                    return Results.BadRequest(ApiResponse<ToolUsageEventResponse>.Fail(
                        "VALIDATION_ERROR", "kind must be 'call' or 'describe'"));
                }

                if (!ToolUsageVocab.Outcomes.Contains(outcome))
                {
                    return Results.BadRequest(ApiResponse<ToolUsageEventResponse>.Fail(
                        "VALIDATION_ERROR", "outcome must be 'success', 'arg_error', or 'error'"));
                }

                // Consent is read only after validation, so a malformed request gets 400 whether
                // or not consent is on.
                var enabled = await consent.IsEnabledAsync();

                // Counters are workspace fleet telemetry (v1 3d): the disable
                // consent must actually stop ingest, not merely label the
                // response. When the flag is off we still return success (the
                // daemon cannot act on a refusal mid-session) but we do not
                // persist a row.
                if (enabled)
                {
                    await counters.RecordToolEventAsync(new ToolUsageEvent(
                        request.SessionId, request.ToolName, kind, outcome));
                }

                return Results.Ok(ApiResponse<ToolUsageEventResponse>.Ok(new ToolUsageEventResponse
                {
                    Disposition = enabled ? "recorded" : "consent_off",
                }));
            })
            .Produces<ApiResponse<ToolUsageEventResponse>>();

        group.MapGet("/telemetry/tool-usage/placement-review", async (
                [Microsoft.AspNetCore.Mvc.FromServices] IToolUsageCounters counters,
                [Microsoft.AspNetCore.Mvc.FromQuery]
                int? sinceDays) =>
            {
                // Null, zero or negative fall back to 90. For example, sinceDays=7 gives since =
                // now minus 7 days. AddDays throws ArgumentOutOfRangeException if the result would
                // fall before DateTime.MinValue.
                var days = sinceDays is > 0 ? sinceDays.Value : DefaultSinceDays;
                var since = DateTime.UtcNow.AddDays(-days);

                // Since and GeneratedAt in the response come from this report, not from the local
                // since value.
                var report = await counters.GetPlacementReviewAsync(since);

                // This only reshapes the report into DTOs. Counts, reach, conversion and rates all
                // pass through unchanged from the counters service.
                return Results.Ok(ApiResponse<ToolPlacementReviewResponse>.Ok(new ToolPlacementReviewResponse
                {
                    Since = report.Since,
                    GeneratedAt = report.GeneratedAt,
                    TotalSessions = report.TotalSessions,
                    Reach = report.Reach.Select(r => new ToolReachDto
                    {
                        ToolName = r.ToolName,
                        SessionsCalling = r.SessionsCalling,
                        TotalSessions = r.TotalSessions,
                        Reach = r.Reach,
                    }).ToList(),
                    DescribeToCallConversion = report.DescribeToCallConversion.Select(c => new DescribeToCallConversionDto
                    {
                        ToolName = c.ToolName,
                        DescribedSessions = c.DescribedSessions,
                        ConvertedSessions = c.ConvertedSessions,
                        Conversion = c.Conversion,
                    }).ToList(),
                    FirstCallArgErrorRates = report.FirstCallArgErrorRates.Select(a => new FirstCallArgErrorRateDto
                    {
                        ToolName = a.ToolName,
                        FirstCallSessions = a.FirstCallSessions,
                        ArgErrorFirstCalls = a.ArgErrorFirstCalls,
                        Rate = a.Rate,
                    }).ToList(),
                }));
            })
            .Produces<ApiResponse<ToolPlacementReviewResponse>>();

        return group;
    }
}
