/*
 * Serves read-only HTTP GET routes over the correlation engine: patient traces, sequence gaps,
 * interface-to-interface latency, and the configured expected sequences. Each handler turns
 * query-string values into a query object, awaits the engine, and wraps either the mapped result
 * or an error code in ApiResponse. Engine failures become 400, except the single-trace route,
 * which answers 404. Three handlers parse an optional 'since' value the same way and convert it to
 * UTC before passing it on. The private mappers flatten engine types into response contracts,
 * writing timestamps as round-trip "O" strings and durations as fractional milliseconds.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Correlation;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Patient journey tracing API endpoints. All routes live under /loft/.
/// </summary>
public static class TraceEndpoints
{
    /// <summary>
    /// Extension method on a route group so startup code can chain it; it registers five routes and
    /// hands back the same group.
    /// </summary>
    public static RouteGroupBuilder MapTraceEndpoints(this RouteGroupBuilder group)
    {
        // ─── Trace ───────────────────────────────────────────────────────────

        group.MapGet("/loft/traces", async (
            [FromQuery(Name = "patient_id")]     string? patient_id,
            [FromQuery(Name = "account_number")] string? account_number,
            [FromQuery(Name = "control_id")]     string? control_id,
            [FromQuery] string? since,
            [FromQuery] int?    limit,
            [FromServices] ICorrelationEngine engine,
            CancellationToken ct) =>
        {
            // A null bound means the engine gets no time filter; a blank or whitespace-only
            // 'since' counts as absent, not as an error.
            DateTime? sinceUtc = null;
            if (!string.IsNullOrWhiteSpace(since))
            {
                // A null format provider means the current culture's parsing rules apply.
                // RoundtripKind keeps the zone the text carries: a trailing Z yields a UTC value,
                // an explicit offset yields local time, and no zone yields an unspecified kind.
                if (!DateTime.TryParse(since, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return Results.BadRequest(ApiResponse<TraceResponse>.Fail(
                        "INVALID_PARAMETER", $"'since' is not a valid ISO 8601 date: '{since}'."));
                // ToUniversalTime treats an unspecified kind as server-local time. For example,
                // 10:00+02:00 ends up as 08:00 UTC, while a bare 10:00 is shifted by the server's
                // own offset.
                sinceUtc = parsed.ToUniversalTime();
            }

            // None of the three identifiers is required here, so the engine decides what an empty
            // query means.
            var query = new PatientTraceQuery
            {
                PatientId     = patient_id,
                AccountNumber = account_number,
                ControlId     = control_id,
                Since         = sinceUtc,
                Limit         = limit is > 0 ? limit.Value : 500
            };

            // The request's CancellationToken flows into the engine, so an aborted request can
            // stop the trace early.
            var result = await engine.TracePatientAsync(query, ct);
            // Any engine failure is reported as 400 with code TRACE_ERROR and the engine's own
            // message.
            if (!result.IsSuccess)
                return Results.BadRequest(
                    ApiResponse<TraceResponse>.Fail("TRACE_ERROR", result.Error.Message));

            return Results.Ok(ApiResponse<TraceResponse>.Ok(MapTrace(result.Value)));
        });

        // The path value goes straight into PatientId. Since, limit and the other identifiers stay
        // unset, so whatever defaults PatientTraceQuery has apply.
        group.MapGet("/loft/traces/{traceId}", async (
            string traceId,
            [FromServices] ICorrelationEngine engine,
            CancellationToken ct) =>
        {
            // The traceId is used as the patient_id of the trace query.
            var query = new PatientTraceQuery { PatientId = traceId };
            var result = await engine.TracePatientAsync(query, ct);
            // Every failure on this route becomes 404 NOT_FOUND, whatever the engine's reason was,
            // and the engine's message is discarded.
            if (!result.IsSuccess)
                return Results.NotFound(
                    ApiResponse<TraceResponse>.Fail("NOT_FOUND", $"No trace found for '{traceId}'."));

            return Results.Ok(ApiResponse<TraceResponse>.Ok(MapTrace(result.Value)));
        });

        // ─── Gaps ─────────────────────────────────────────────────────────────

        group.MapGet("/loft/gaps", async (
            [FromQuery(Name = "interface_id")] string? interface_id,
            [FromQuery] string? sequence,
            [FromQuery] string? since,
            [FromQuery(Name = "patient_id")] string? patient_id,
            [FromServices] ICorrelationEngine engine,
            CancellationToken ct) =>
        {
            DateTime? sinceUtc = null;
            if (!string.IsNullOrWhiteSpace(since))
            {
                if (!DateTime.TryParse(since, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return Results.BadRequest(ApiResponse<IReadOnlyList<GapResponse>>.Fail(
                        "INVALID_PARAMETER", $"'since' is not a valid ISO 8601 date: '{since}'."));
                sinceUtc = parsed.ToUniversalTime();
            }

            // Every filter is optional, and an unparsable 'since' is rejected before the engine is
            // called.
            var query = new GapDetectionQuery
            {
                InterfaceId  = interface_id,
                SequenceName = sequence,
                Since        = sinceUtc,
                PatientId    = patient_id
            };

            var result = await engine.DetectGapsAsync(query, ct);
            if (!result.IsSuccess)
                return Results.BadRequest(
                    ApiResponse<IReadOnlyList<GapResponse>>.Fail("GAP_ERROR", result.Error.Message));

            // This reuses the same MapGap used inside MapTrace, so a gap has one JSON shape
            // whether it is listed here or embedded in a trace.
            var gaps = result.Value.Select(MapGap).ToList();
            return Results.Ok(ApiResponse<IReadOnlyList<GapResponse>>.Ok(gaps));
        });

        // ─── Latency ──────────────────────────────────────────────────────────

        group.MapGet("/loft/latency", async (
            [FromQuery(Name = "from_interface")] string? from_interface,
            [FromQuery(Name = "to_interface")]   string? to_interface,
            [FromQuery(Name = "message_type")]   string? message_type,
            [FromQuery] string? since,
            [FromServices] ICorrelationEngine engine,
            CancellationToken ct) =>
        {
            // Both interface ids are checked before 'since' is parsed. When several inputs are
            // bad, a missing from_interface is reported first.
            if (string.IsNullOrWhiteSpace(from_interface))
                return Results.BadRequest(ApiResponse<IReadOnlyList<LatencyResponse>>.Fail(
                    "VALIDATION_ERROR", "'from_interface' is required."));
            if (string.IsNullOrWhiteSpace(to_interface))
                return Results.BadRequest(ApiResponse<IReadOnlyList<LatencyResponse>>.Fail(
                    "VALIDATION_ERROR", "'to_interface' is required."));

            DateTime? sinceUtc = null;
            if (!string.IsNullOrWhiteSpace(since))
            {
                if (!DateTime.TryParse(since, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return Results.BadRequest(ApiResponse<IReadOnlyList<LatencyResponse>>.Fail(
                        "INVALID_PARAMETER", $"'since' is not a valid ISO 8601 date: '{since}'."));
                sinceUtc = parsed.ToUniversalTime();
            }

            var query = new LatencyQuery
            {
                FromInterfaceId = from_interface,
                ToInterfaceId   = to_interface,
                MessageType     = message_type,
                Since           = sinceUtc
            };

            var result = await engine.MeasureLatencyAsync(query, ct);
            if (!result.IsSuccess)
                return Results.BadRequest(
                    ApiResponse<IReadOnlyList<LatencyResponse>>.Fail("LATENCY_ERROR", result.Error.Message));

            // Latency becomes fractional milliseconds, for example 1.5 seconds gives 1500.0.
            // Message ids are sent as strings.
            var items = result.Value.Select(m => new LatencyResponse
            {
                FromInterfaceId   = m.FromInterfaceId,
                FromInterfaceName = m.FromInterfaceName,
                ToInterfaceId     = m.ToInterfaceId,
                ToInterfaceName   = m.ToInterfaceName,
                MessageType       = m.MessageType,
                LatencyMs         = m.Latency.TotalMilliseconds,
                SourceMessageId   = m.SourceMessageId.ToString(),
                TargetMessageId   = m.TargetMessageId.ToString()
            }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<LatencyResponse>>.Ok(items));
        });

        // ─── Expected Sequences ───────────────────────────────────────────────

        group.MapGet("/loft/sequences", ([FromServices] ICorrelationEngine engine) =>
        {
            // This route is synchronous and takes no filters or cancellation token. It returns the
            // engine's sequence definitions with each step's maximum latency in milliseconds.
            var sequences = engine.GetExpectedSequences()
                .Select(s => new SequenceResponse
                {
                    Name  = s.Name,
                    Steps = s.Steps.Select(step => new SequenceStepResponse
                    {
                        MessageType       = step.MessageType,
                        ExpectedInterface = step.ExpectedInterface,
                        MaxLatencyMs      = step.MaxLatency.TotalMilliseconds
                    }).ToList()
                }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<SequenceResponse>>.Ok(sequences));
        });

        return group;
    }

    // ─── Mappers ──────────────────────────────────────────────────────────────

    private static TraceResponse MapTrace(PatientTrace trace) => new()
    {
        PatientId    = trace.PatientId!,
        TotalSpanMs  = trace.TotalSpan.TotalMilliseconds,
        Events       = trace.Events.Select(e => new TraceEventResponse
        {
            MessageId        = e.MessageId.ToString(),
            InterfaceId      = e.InterfaceId,
            InterfaceName    = e.InterfaceName,
            MessageType      = e.MessageType,
            Timestamp        = e.Timestamp.ToString("O"),
            ValidationStatus = e.ValidationStatus,
            ControlId        = e.ControlId
        }).ToList(),
        Gaps = trace.Gaps.Select(MapGap).ToList()
    };

    /// <summary>
    /// A null Elapsed stays null in ElapsedMs instead of becoming zero. AfterTimestamp uses the
    /// round-trip "O" format, like the trace event timestamps.
    /// </summary>
    private static GapResponse MapGap(SequenceGap g) => new()
    {
        SequenceName   = g.SequenceName,
        ExpectedStep   = g.ExpectedStep,
        ExpectedInterface = g.ExpectedInterface,
        AfterStep      = g.AfterStep,
        AfterTimestamp  = g.AfterTimestamp.ToString("O"),
        MaxLatencyMs   = g.MaxLatency.TotalMilliseconds,
        ElapsedMs      = g.Elapsed?.TotalMilliseconds
    };
}
