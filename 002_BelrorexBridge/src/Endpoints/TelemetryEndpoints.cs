using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Telemetry;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// HTTP surface for the gateway side of the
/// first-party telemetry door. We keep the route handlers thin
/// (validate, resolve tier, dispatch) and put the actual
/// forwarding logic in <see cref="BridgeTelemetryEgress"/> /
/// <see cref="VinBatchEgress"/> so the same code is reachable from
/// the licenseless-egress bullet without an HTTP detour.
/// </summary>
public static class TelemetryEndpoints
{
    public static RouteGroupBuilder MapTelemetryEndpoints(this RouteGroupBuilder group)
    {
        // Tool plane retired. This is the last telemetry consumer.
        // /api/telemetry/event → describe_tool call events (instrumentation)
        // — renders but has zero outbound consumers.
        // /api/telemetry/vin-batch → VIN sidecar forward.
        // Kept for compat against older DescribeTool-era binaries; new clients
        // do not send events here.
        group.MapPost("/telemetry/event", async (
                TelemetryEventRequest request,
                [FromServices] IBridgeTelemetryEgress egress,
                [FromServices] ITelemetryTierResolver tierResolver,
                CancellationToken cancellationToken) =>
            {
                // Both checks reject null, empty and whitespace-only values with 400 before the
                // tier lookup runs.
                if (string.IsNullOrWhiteSpace(request.Event))
                {
                    return Results.BadRequest(ApiResponse<TelemetryEventResponse>.Fail(
                        "VALIDATION_ERROR",
                        "event name is required"));
                }

                if (string.IsNullOrWhiteSpace(request.DistinctId))
                {
                    return Results.BadRequest(ApiResponse<TelemetryEventResponse>.Fail(
                        "VALIDATION_ERROR",
                        "distinctId is required"));
                }

                // Tier is resolved server-side — never trust the client's
                // claim that it is on a paid plan.
                var tier = await tierResolver.ResolveAsync(cancellationToken);

                // This is null when no property survives conversion, so the event carries either
                // null or a non-empty map.
                var properties = BuildProperties(request.Properties);

                var telemetryEvent = new BelrorexTelemetryEvent(
                    Name: request.Event,
                    Properties: properties,
                    EventId: request.EventId,
                    OccurredAt: request.OccurredAt,
                    WorkspaceId: request.WorkspaceId);

                // Whatever disposition the egress reports, the caller gets 200 with its name in
                // the body.
                var disposition = await egress.EmitAsync(
                    new TelemetryEmitRequest(
                        DistinctId: request.DistinctId,
                        Tier: tier,
                        UserOptIn: request.UserOptIn,
                        Event: telemetryEvent),
                    cancellationToken);

                return Results.Ok(ApiResponse<TelemetryEventResponse>.Ok(new TelemetryEventResponse
                {
                    Disposition = disposition.ToString()
                }));
            })
            .Produces<ApiResponse<TelemetryEventResponse>>();

        // Bundled VIN-sidecar batch from DescribeTool. The daemon stamps
        // Content-Encoding: gzip on the inbound; we forward the bytes plus
        // the encoding header unchanged so PostHog's /batch endpoint can
        // decompress on receipt.
        group.MapPost("/telemetry/vin-batch", async (
                HttpRequest httpRequest,
                [FromServices] IVinBatchEgress egress,
                CancellationToken cancellationToken) =>
            {
                // The body is buffered whole and passed on byte for byte. It is never decompressed
                // here, so the payload stays gzip when the client sent gzip.
                using var buffer = new MemoryStream();
                await httpRequest.Body.CopyToAsync(buffer, cancellationToken);
                var payload = buffer.ToArray();

                var incomingEncoding = httpRequest.Headers.ContentEncoding.ToString();
                // A missing or blank header becomes null, so the egress sees "no encoding" rather
                // than an empty header value.
                var encoding = string.IsNullOrWhiteSpace(incomingEncoding) ? null : incomingEncoding;

                var disposition = await egress.ForwardAsync(payload, encoding, cancellationToken);

                var wrapped = ApiResponse<VinBatchResponse>.Ok(new VinBatchResponse
                {
                    Disposition = disposition.ToString()
                });

                // Only UpstreamError maps to 502. Every other disposition is 200, with the outcome
                // in the body.
                return disposition == VinEgressDisposition.UpstreamError
                    ? Results.Json(wrapped, statusCode: StatusCodes.Status502BadGateway)
                    : Results.Ok(wrapped);
            })
            .Produces<ApiResponse<VinBatchResponse>>();

        return group;
    }

    /// <summary>
    /// Kind matches without regard to case. An entry whose kind is null or unknown, or whose
    /// matching value field is unset, is dropped silently. For example, { a: Kind "Number",
    /// NumberValue 3 } gives a = Number(3), and { b: Kind "bool", BoolValue null } is dropped.
    /// </summary>
    private static IReadOnlyDictionary<string, TelemetryPropertyValue>? BuildProperties(
        IReadOnlyDictionary<string, TelemetryPropertyDto>? properties)
    {
        if (properties is null || properties.Count == 0)
        {
            return null;
        }

        var dict = new Dictionary<string, TelemetryPropertyValue>(properties.Count);

        foreach (var (key, dto) in properties)
        {
            switch (dto.Kind?.ToLowerInvariant())
            {
                case "enum":
                    if (dto.StringValue is not null)
                    {
                        dict[key] = TelemetryPropertyValue.Enum(dto.StringValue);
                    }

                    break;
                case "number":
                    if (dto.NumberValue.HasValue)
                    {
                        dict[key] = TelemetryPropertyValue.Number(dto.NumberValue.Value);
                    }

                    break;
                case "bool":
                    if (dto.BoolValue.HasValue)
                    {
                        dict[key] = TelemetryPropertyValue.Bool(dto.BoolValue.Value);
                    }

                    break;
            }
        }

        // When every entry was dropped this returns null rather than an empty map, matching the
        // empty-input case.
        return dict.Count == 0 ? null : dict;
    }
}
