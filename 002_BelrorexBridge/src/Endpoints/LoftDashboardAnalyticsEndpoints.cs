/*
 * Exposes two analytics HTTP endpoints on a route group and turns their inputs into query objects
 * for the analytics engine. The POST handler reads a type field and builds one of three query
 * kinds, filling in defaults for two of them. It wraps the engine's result in a response that sets
 * only the property for that type, and turns engine failures into 400 responses. The GET handler
 * first checks that the interface exists. It then runs one time-series query per requested metric
 * and returns the successful results as a list.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Endpoints;

public static class LoftDashboardAnalyticsEndpoints
{
    public static RouteGroupBuilder MapLoftDashboardAnalyticsEndpoints(
        this RouteGroupBuilder group)
    {
        // POST /loft/dashboard/query — type-discriminated analytics query
        group.MapPost("/loft/dashboard/query", async (
            TypeDiscriminatedQueryRequest request,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // The default window is the last 24 hours. It applies only when Since or Until is
            // omitted, and only in the time_series and top_n branches.
            var now = DateTimeOffset.UtcNow;
            var defaultSince = now.AddHours(-24);
            var defaultUntil = DateTimeOffset.UtcNow;

            // Matching ignores case, so 'Top_N' becomes 'top_n'. A missing Type makes the
            // expression null, which no case matches, so the request falls through to the default
            // branch.
            switch (request.Type?.ToLowerInvariant())
            {
                case "time_series":
                {
                    // The defaults are granularity '1h' and metric 'messages_total'. InterfaceId
                    // is passed on as sent, including null.
                    var query = new TimeSeriesQuery
                    {
                        InterfaceId = request.InterfaceId,
                        Since = request.Since ?? defaultSince,
                        Until = request.Until ?? defaultUntil,
                        Granularity = request.Granularity ?? "1h",
                        Metric = request.Metric ?? "messages_total"
                    };

                    var result = await engine.QueryTimeSeriesAsync(query);
                    // On failure the response is 400 with code QUERY_ERROR and the engine's
                    // message. On success only TimeSeries is filled, and Type echoes the branch so
                    // clients know which property to read.
                    return result.IsFailure
                        ? Results.BadRequest(ApiResponse<TypeDiscriminatedQueryResponse>.Fail(
                            "QUERY_ERROR", result.Error.Message))
                        : Results.Ok(ApiResponse<TypeDiscriminatedQueryResponse>.Ok(new TypeDiscriminatedQueryResponse
                        {
                            Type = "time_series",
                            TimeSeries = result.Value
                        }));
                }

                case "top_n":
                {
                    // These defaults differ from time_series. An empty top_n request asks for ten
                    // entries of messages_failed over the last 24 hours.
                    var query = new TopNQuery
                    {
                        Since = request.Since ?? defaultSince,
                        Until = request.Until ?? defaultUntil,
                        Metric = request.Metric ?? "messages_failed",
                        N = request.N ?? 10,
                        OrgId = request.OrgId
                    };

                    var result = await engine.QueryTopNAsync(query);
                    return result.IsFailure
                        ? Results.BadRequest(ApiResponse<TypeDiscriminatedQueryResponse>.Fail(
                            "QUERY_ERROR", result.Error.Message))
                        : Results.Ok(ApiResponse<TypeDiscriminatedQueryResponse>.Ok(new TypeDiscriminatedQueryResponse
                        {
                            Type = "top_n",
                            TopN = result.Value
                        }));
                }

                case "filtered":
                {
                    // No defaults are applied here. Since, Until, Limit and Offset pass through as
                    // sent, nulls included.
                    var query = new FilterQuery
                    {
                        InterfaceId = request.InterfaceId,
                        OrgId = request.OrgId,
                        Since = request.Since,
                        Until = request.Until,
                        MessageType = request.MessageType,
                        ValidationStatus = request.ValidationStatus,
                        Limit = request.Limit,
                        Offset = request.Offset
                    };

                    var result = await engine.QueryFilteredAsync(query);
                    return result.IsFailure
                        ? Results.BadRequest(ApiResponse<TypeDiscriminatedQueryResponse>.Fail(
                            "QUERY_ERROR", result.Error.Message))
                        : Results.Ok(ApiResponse<TypeDiscriminatedQueryResponse>.Ok(new TypeDiscriminatedQueryResponse
                        {
                            Type = "filtered",
                            Filtered = result.Value
                        }));
                }

                default:
                    // The message shows Type as sent, not in lower case, and shows empty quotes
                    // when Type was null.
                    return Results.BadRequest(ApiResponse<TypeDiscriminatedQueryResponse>.Fail(
                        "INVALID_TYPE", $"Query type '{request.Type}' is not supported. Use 'time_series', 'top_n', or 'filtered'."));
            }
        });

        // GET /loft/interfaces/{id}/analytics — per-interface analytics snapshot
        group.MapGet("/loft/interfaces/{id}/analytics", async (
            string id,
            DateTimeOffset? since,
            DateTimeOffset? until,
            string? granularity,
            string? metrics,
            [FromServices] ILoftInterfaceManager interfaceManager,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // This call only checks that the interface exists. A null result returns 404 before
            // any query runs.
            var interfaceResult = await interfaceManager.GetAsync(id);
            if (interfaceResult is null)
            {
                return Results.NotFound(ApiResponse<object>.Fail("NOT_FOUND",
                    $"Interface '{id}' not found."));
            }

            // The default window here is seven days, not the 24 hours used by the POST query.
            var sinceTime = since ?? DateTimeOffset.UtcNow.AddDays(-7);
            var untilTime = until ?? DateTimeOffset.UtcNow;
            var gran = granularity ?? "1h";
            // The list is split on commas, entries are trimmed and empty ones dropped, so
            // 'messages_total, ,messages_failed' gives two metrics. A blank value queries
            // messages_total alone, and a repeated metric is queried twice.
            var selectedMetrics = string.IsNullOrWhiteSpace(metrics)
                ? new[] { "messages_total" }
                : metrics.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // An id that is not a GUID becomes Guid.Empty, and the query below turns that into a
            // null InterfaceId. Such an id can pass the existence check but is queried with no
            // InterfaceId.
            var interfaceGuid = Guid.TryParse(id, out var parsedId) ? parsedId : Guid.Empty;

            var results = new List<TimeSeriesResult>();

            foreach (var metric in selectedMetrics)
            {
                var query = new TimeSeriesQuery
                {
                    InterfaceId = interfaceGuid == Guid.Empty ? null : interfaceGuid,
                    Since = sinceTime,
                    Until = untilTime,
                    Granularity = gran,
                    Metric = metric
                };

                // Metrics are queried one after another. A failed metric is left out without
                // notice, so the list can be shorter than requested and still returns 200 even
                // when empty.
                var seriesResult = await engine.QueryTimeSeriesAsync(query);
                if (seriesResult.IsSuccess)
                {
                    results.Add(seriesResult.Value);
                }
            }

            return Results.Ok(ApiResponse<IReadOnlyList<TimeSeriesResult>>.Ok(results));
        });

        return group;
    }
}
