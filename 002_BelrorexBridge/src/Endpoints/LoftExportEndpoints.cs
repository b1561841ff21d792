/*
 * Serves a GET endpoint that exports Loft dashboard analytics as a downloadable CSV file. The type
 * query parameter picks one of three exports; each builds its own query from the shared
 * parameters, sends it to the injected analytics engine and turns the result into CSV bytes.
 * Time-series and filtered results are formatted by CsvExporter, while top-N results are formatted
 * locally. Engine failures and unknown types both become 400 responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Endpoints;

public static class LoftExportEndpoints
{
    /// <summary>
    /// Adds the route to the given group and returns that same group so that calls can be chained.
    /// </summary>
    public static RouteGroupBuilder MapLoftExportEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/dashboard/export/csv", async (string? type, Guid? interfaceId, DateTimeOffset? since, DateTimeOffset? until, string? granularity, string? metric, int? n, [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // Lowercasing makes the type match regardless of case, so "Top_N" selects top_n; a
            // missing type falls back to time_series.
            var exportType = type?.ToLowerInvariant() ?? "time_series";
            // Each bound defaults on its own: with neither given the window is the last 24 hours,
            // and with only until given, since is still now minus 24 hours.
            var s = since ?? DateTimeOffset.UtcNow.AddHours(-24);
            var u = until ?? DateTimeOffset.UtcNow;

            switch (exportType)
            {
                case "time_series":
                    {
                        var query = new TimeSeriesQuery
                        {
                            InterfaceId = interfaceId,
                            Since = s,
                            Until = u,
                            Granularity = granularity ?? "1h",
                            Metric = metric ?? "messages_total",
                        };

                        var result = await engine.QueryTimeSeriesAsync(query);
                        // Every branch handles failure the same way, returning 400 with
                        // EXPORT_ERROR and the engine's message instead of a file.
                        if (result.IsFailure)
                            return Results.BadRequest(ApiResponse<string>.Fail("EXPORT_ERROR", result.Error.Message));

                        var csv = CsvExporter.ExportTimeSeries(result.Value);
                        return Results.File(csv, "text/csv", "loft-timeseries.csv");
                    }

                case "filtered":
                    {
                        var filterQuery = new FilterQuery
                        {
                            InterfaceId = interfaceId,
                            Since = s,
                            Until = u,
                        };

                        var result = await engine.QueryFilteredAsync(filterQuery);
                        if (result.IsFailure)
                            return Results.BadRequest(ApiResponse<string>.Fail("EXPORT_ERROR", result.Error.Message));

                        var csv = CsvExporter.ExportFiltered(result.Value);
                        return Results.File(csv, "text/csv", "loft-filtered.csv");
                    }

                case "top_n":
                    {
                        // This query takes no interfaceId or granularity, and its default metric
                        // is messages_failed rather than messages_total.
                        var topNQuery = new TopNQuery
                        {
                            Since = s,
                            Until = u,
                            Metric = metric ?? "messages_failed",
                            N = n ?? 10,
                        };

                        var result = await engine.QueryTopNAsync(topNQuery);
                        if (result.IsFailure)
                            return Results.BadRequest(ApiResponse<string>.Fail("EXPORT_ERROR", result.Error.Message));

                        // Export top-N as simple CSV
                        var csv = ExportTopN(result.Value);
                        return Results.File(csv, "text/csv", "loft-topn.csv");
                    }

                default:
                    // The message quotes the type exactly as sent, not the lowercased form.
                    return Results.BadRequest(ApiResponse<string>.Fail("INVALID_TYPE", $"Export type '{type}' is not supported. Use 'time_series', 'filtered', or 'top_n'."));
            }
        });
        return group;
    }

    private static byte[] ExportTopN(TopNResult result)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("rank,interface_id,interface_name,value");
        foreach (var item in result.Items)
        {
            // Invariant formatting keeps a '.' decimal separator whatever the server culture, so a
            // value never adds a comma that would shift columns; only the name is quoted.
            sb.AppendLine(System.FormattableString.Invariant($"{item.Rank},{item.InterfaceId},{Escape(item.InterfaceName)},{item.Value}"));
        }
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// A null name becomes an empty field; otherwise quotes are doubled and the whole value is
    /// wrapped, so Ab"c becomes "Ab""c".
    /// </summary>
    private static string Escape(string? value)
        => value is null ? "" : $"\"{value.Replace("\"", "\"\"")}\"";
}
