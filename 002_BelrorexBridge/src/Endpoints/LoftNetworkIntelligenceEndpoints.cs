/*
 * Registers read-only HTTP GET routes for network analytics on a route group, each gated by a
 * capability and answered from the injected INetworkIntelligenceReadModel. Query-string values
 * flow through BuildQuery, which turns a relative "since" duration into an absolute UTC window via
 * ParseSince and ParseDuration and picks a bucket size with ParseGranularity. The drift and
 * code-distribution routes build their own query objects with clamped limits. ToResult maps each
 * read-model Result to either a 200 wrapped in ApiResponse or a 400 carrying the error code and
 * message.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Bridge.Endpoints;

public static class LoftNetworkIntelligenceEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so further mappings can be chained on it.
    /// </summary>
    public static RouteGroupBuilder MapLoftNetworkIntelligenceEndpoints(this RouteGroupBuilder group)
    {
        // Granularity may be omitted, and BuildQuery then derives it from the window, so the
        // default 7-day window yields hourly buckets.
        group.MapGet("/loft/network/throughput", async (
                string? interfaceId,
                [FromQuery(Name = "group")] string? group,
                string? since,
                string? granularity,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                var query = BuildQuery(interfaceId, group, since, granularity);
                var result = await readModel.GetThroughputAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:monitor");

        group.MapGet("/loft/network/diurnal", async (
                string? interfaceId,
                [FromQuery(Name = "group")] string? group,
                string? since,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                // Unlike the other windowed routes, this one defaults to 30 days rather than 7; a
                // 30-day window is not over 30 days, so the derived granularity is Hour.
                var query = BuildQuery(interfaceId, group, since ?? "30d", granularity: null);
                var result = await readModel.GetDiurnalProfileAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:monitor");

        group.MapGet("/loft/network/alerts", async (
                string? interfaceId,
                [FromQuery(Name = "group")] string? group,
                string? since,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                var query = BuildQuery(interfaceId, group, since, granularity: null);
                var result = await readModel.GetAlertHistoryAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:monitor");

        // GetGroups returns the report directly rather than a Result, so this route has no 400
        // path and skips ToResult.
        group.MapGet("/loft/network/groups", ([FromServices] INetworkIntelligenceReadModel readModel) =>
                Results.Ok(ApiResponse<InterfaceGroupReport>.Ok(readModel.GetGroups())))
            .RequireCapability("loft:monitor");

        group.MapGet("/loft/network/message-mix", async (
                string? interfaceId,
                [FromQuery(Name = "group")] string? group,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                // Message mix is a point-in-time snapshot — the time window does not apply.
                var query = BuildQuery(interfaceId, group, since: null, granularity: null);
                var result = await readModel.GetMessageMixAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:intelligence");

        group.MapGet("/loft/network/drift", async (
                string? interfaceId,
                string? messageType,
                string? since,
                bool? includeValueLane,
                int? limit,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                // Whitespace-only values count as missing, and the check runs before ParseSince so
                // a rejected request does no further work.
                if (string.IsNullOrWhiteSpace(interfaceId) || string.IsNullOrWhiteSpace(messageType))
                {
                    return ApiResults.BadRequest(
                        "VALIDATION_ERROR",
                        "interfaceId and messageType are required: the field-shape store is keyed on both.");
                }

                var (from, to) = ParseSince(since);
                var query = new DriftQuery
                {
                    InterfaceId = interfaceId,
                    MessageType = messageType,
                    From = from,
                    To = to,
                    IncludeValueLane = includeValueLane ?? false,
                    Limit = Math.Clamp(limit ?? 200, 1, 1000),
                };

                var result = await readModel.GetDriftTimelineAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:intelligence");

        group.MapGet("/loft/network/code-distribution", async (
                string? interfaceId,
                string? messageType,
                string? fieldPath,
                int? topN,
                [FromServices] INetworkIntelligenceReadModel readModel,
                CancellationToken ct) =>
            {
                // Unlike BuildQuery, these filters are passed as given, so blank strings are not
                // turned into null; topN defaults to 20 and is clamped to 1–200.
                var query = new CodeDistributionQuery
                {
                    InterfaceId = interfaceId,
                    MessageType = messageType,
                    FieldPath = fieldPath,
                    TopN = Math.Clamp(topN ?? 20, 1, 200),
                };

                var result = await readModel.GetCodeDistributionAsync(query, ct);
                return ToResult(result);
            })
            .RequireCapability("loft:intelligence");

        // Serves the static VLaneAllowlist.Leaves list without touching the read model.
        group.MapGet("/loft/network/allowlisted-leaves", () =>
                Results.Ok(ApiResponse<IReadOnlyList<string>>.Ok(VLaneAllowlist.Leaves)))
            .RequireCapability("loft:intelligence");

        return group;
    }

    /// <summary>
    /// Blank or whitespace interfaceId and group become null, so the read model sees a single "no
    /// filter" value; granularity is chosen from the parsed window length.
    /// </summary>
    private static AnalyticsQuery BuildQuery(string? interfaceId, string? group, string? since, string? granularity)
    {
        var (from, to) = ParseSince(since);
        return new AnalyticsQuery
        {
            InterfaceId = string.IsNullOrWhiteSpace(interfaceId) ? null : interfaceId,
            Group = string.IsNullOrWhiteSpace(group) ? null : group,
            From = from,
            To = to,
            Granularity = ParseGranularity(granularity, to - from),
        };
    }

    private static (DateTime From, DateTime To) ParseSince(string? since)
    {
        // UtcNow is read once, so From and To come from the same instant and the window is exact;
        // a missing or unparseable "since" falls back to 7 days.
        var to = DateTime.UtcNow;
        var window = ParseDuration(since) ?? TimeSpan.FromDays(7);
        return (to - window, to);
    }

    /// <summary>
    /// Accepts a positive integer followed by one unit letter in either case: "m" is minutes, "h"
    /// is hours and "d" is days, so "90m" is 90 minutes and "30d" is 30 days. It returns null for
    /// blank input, zero or negative amounts, a non-numeric prefix, a lone letter, or any other
    /// suffix.
    /// </summary>
    private static TimeSpan? ParseDuration(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        var suffix = value[^1];
        if (!int.TryParse(value[..^1], out var amount) || amount <= 0) return null;

        return suffix switch
        {
            'M' or 'm' => TimeSpan.FromMinutes(amount),
            'H' or 'h' => TimeSpan.FromHours(amount),
            'D' or 'd' => TimeSpan.FromDays(amount),
            _ => null,
        };
    }

    /// <summary>
    /// An explicit "minute", "hour" or "day" in any case wins. Otherwise the window decides: up to
    /// 1 hour gives Minute, over 30 days gives Day, and anything between gives Hour, so "45m" gives
    /// Minute, "7d" gives Hour and "31d" gives Day. An unrecognised name falls through to the
    /// window rule instead of failing.
    /// </summary>
    private static BucketGranularity ParseGranularity(string? raw, TimeSpan window)
    {
        switch (raw?.ToLowerInvariant())
        {
            case "minute":
                return BucketGranularity.Minute;
            case "hour":
                return BucketGranularity.Hour;
            case "day":
                return BucketGranularity.Day;
        }

        if (window <= TimeSpan.FromHours(1)) return BucketGranularity.Minute;
        if (window > TimeSpan.FromDays(30)) return BucketGranularity.Day;
        return BucketGranularity.Hour;
    }

    /// <summary>
    /// A failure becomes a 400 carrying the Result's error code and message, and a success wraps
    /// the value in ApiResponse with a 200.
    /// </summary>
    private static IResult ToResult<T>(Result<T> result)
    {
        if (!result.IsSuccess)
        {
            return ApiResults.BadRequest(result.Error.Code, result.Error.Message);
        }

        return Results.Ok(ApiResponse<T>.Ok(result.Value));
    }
}
