/*
 * Answers analytics time-series, top-N and filtered-table queries against SQLite summary tables,
 * and returns Result values instead of throwing. Each public query checks its inputs and builds
 * SQL text. Only fixed table, column and function names are put into the SQL text; times, ids and
 * limits go in as parameters. It then reads the rows and hands the result to the shared
 * KAnonymityFilter. Time bounds are compared as text in the buckets' fixed-width "yyyy-MM-dd
 * HH:00" or "yyyy-MM-dd" form, so string order matches time order. GetDashboardAsync runs five of
 * these queries one after another on the same connection.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// SQLite-backed analytics query engine. Reads from the hourly/daily summary tables
/// and applies k-anonymity filtering at the query boundary.
/// </summary>
public sealed class SqliteAnalyticsQueryEngine : IAnalyticsQueryEngine
{
    /// <summary>
    /// Shared by every query; commands are created on it as given, and the class never opens or
    /// disposes it.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly KAnonymityFilter _kAnonymityFilter;
    private readonly ILogger<SqliteAnalyticsQueryEngine> _logger;

    public SqliteAnalyticsQueryEngine(
        SqliteConnection connection,
        KAnonymityFilter kAnonymityFilter,
        ILogger<SqliteAnalyticsQueryEngine> logger)
    {
        _connection = connection;
        _kAnonymityFilter = kAnonymityFilter;
        _logger = logger;
    }

    public async Task<Result<TimeSeriesResult>> QueryTimeSeriesAsync(
        TimeSeriesQuery query, CancellationToken ct = default)
    {
        // These checks sit outside the try block, so a bad granularity or metric yields a
        // validation error rather than the generic "Query failed" message.
        if (!Granularity.IsValid(query.Granularity))
            return Result<TimeSeriesResult>.Failure(
                Error.Validation($"Invalid granularity '{query.Granularity}'"));

        if (!MetricColumn.IsValid(query.Metric))
            return Result<TimeSeriesResult>.Failure(
                Error.Validation($"Invalid metric '{query.Metric}'"));

        try
        {
            // For "1d" the table, bucket expression and bucket column all resolve to the daily
            // table and day_bucket; every other granularity resolves to the hourly table and
            // hour_bucket.
            var table = SelectTable(query.Granularity);
            var bucketExpr = BuildBucketExpression(query.Granularity, table);
            var bucketColumn = GetBucketColumn(table);
            var metricColumn = MapMetricColumn(query.Metric, table);

            // avg_processing_ms is already a per-row average, so buckets average it, while the
            // count metrics are added up.
            var aggregateFunc = query.Metric == "avg_processing_ms" ? "AVG" : "SUM";
            var sql = $"SELECT {bucketExpr} AS bucket, {aggregateFunc}({metricColumn}) AS value, SUM(sample_count) AS cnt " +
                      $"FROM {table} WHERE {bucketColumn} >= @since AND {bucketColumn} <= @until";

            using var cmd = _connection.CreateCommand();
            // Bounds are truncated to the bucket text format before comparing. For hourly data, a
            // Since of 14:37 becomes "14:00", so the 14:00 bucket is included. The window is
            // half-open as in the PostgreSQL engine: a bucket counts when it starts before Until, so
            // an Until of 14:37 keeps the 14:00 bucket and one of 14:00 sharp leaves it out.
            cmd.Parameters.AddWithValue("@since", FormatTimestamp(query.Since, query.Granularity));
            cmd.Parameters.AddWithValue("@until", FormatTimestamp(query.Until.AddTicks(-1), query.Granularity));

            // The interface and org filters are independent and can both apply; the org filter
            // uses a subquery on analytics_interfaces to turn the org into a set of interface ids.
            if (query.InterfaceId.HasValue)
            {
                sql += " AND interface_id = @interfaceId";
                cmd.Parameters.AddWithValue("@interfaceId", query.InterfaceId.Value.ToString());
            }

            if (query.OrgId.HasValue)
            {
                sql += " AND interface_id IN (SELECT id FROM analytics_interfaces WHERE org_id = @orgId)";
                cmd.Parameters.AddWithValue("@orgId", query.OrgId.Value.ToString());
            }

            // Grouping by the bucket alone merges all matching interfaces into one row per bucket,
            // and ordering the text bucket gives chronological order.
            sql += $" GROUP BY {bucketExpr} ORDER BY bucket";
            cmd.CommandText = sql;

            var dataPoints = new List<TimeSeriesDataPoint>();
            // Filled in the same loop as dataPoints, so index i of both lists describes the same
            // bucket.
            var sampleCounts = new List<long>();

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var bucket = reader.GetString(0);
                // A NULL aggregate, such as AVG over only NULL values, becomes 0.0, and a NULL
                // count becomes 0.
                var value = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                var cnt = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);

                dataPoints.Add(new TimeSeriesDataPoint
                {
                    Bucket = ParseBucketToOffset(bucket),
                    Value = value,
                });
                sampleCounts.Add(cnt);
            }

            // Since and Until echo the caller's values, not the truncated bounds sent to SQLite.
            // The result then goes through the filter: the average metric supplies its per-bucket
            // sample counts, and the other metrics supply only the metric name.
            var result = new TimeSeriesResult
            {
                Metric = query.Metric,
                Granularity = query.Granularity,
                DataPoints = dataPoints,
                Since = query.Since,
                Until = query.Until,
            };

            // Apply k-anonymity
            if (query.Metric == "avg_processing_ms")
                result = _kAnonymityFilter.Apply(result, sampleCounts);
            else
                result = _kAnonymityFilter.Apply(result, query.Metric);

            return Result<TimeSeriesResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into a failure that
            // carries the exception message, so nothing propagates to the caller.
            _logger.LogError(ex, "SQLite time-series query failed");
            return Result<TimeSeriesResult>.Failure($"Query failed: {ex.Message}");
        }
    }

    public async Task<Result<TopNResult>> QueryTopNAsync(
        TopNQuery query, CancellationToken ct = default)
    {
        if (!MetricColumn.IsValid(query.Metric))
            return Result<TopNResult>.Failure(
                Error.Validation($"Invalid metric '{query.Metric}'"));

        try
        {
            // Always query hourly summaries for top-N (most granular)
            var aggregateFunc = query.Metric == "avg_processing_ms" ? "AVG" : "SUM";
            // The metric was validated above, so this returns the metric's own column name.
            var metricColumn = MapMetricColumn(query.Metric, "analytics_hourly_summary");
            var sql = $"SELECT h.interface_id, i.name, {aggregateFunc}(h.{metricColumn}) AS value\r\n" +
                      "                FROM analytics_hourly_summary h\r\n" +
                      "                LEFT JOIN analytics_interfaces i ON i.id = h.interface_id\r\n" +
                      "                WHERE h.hour_bucket >= @since AND h.hour_bucket <= @until";

            using var cmd = _connection.CreateCommand();
            // The bounds work as in the time-series query at hourly precision: an Until of 15:00
            // minus one tick formats as "14:00", so the 15:00 bucket is excluded.
            cmd.Parameters.AddWithValue("@since", query.Since.UtcDateTime.ToString("yyyy-MM-dd HH:00"));
            cmd.Parameters.AddWithValue("@until", query.Until.AddTicks(-1).UtcDateTime.ToString("yyyy-MM-dd HH:00"));

            if (query.OrgId.HasValue)
            {
                // The org condition is on the LEFT JOIN's right side, so when an org is given,
                // rows whose interface has no analytics_interfaces entry drop out.
                sql += " AND i.org_id = @orgId";
                cmd.Parameters.AddWithValue("@orgId", query.OrgId.Value.ToString());
            }

            // At most N rows come back, highest value first; Rank then counts up from 1 in that
            // order, so tied values still get distinct ranks.
            sql += " GROUP BY h.interface_id, i.name ORDER BY value DESC LIMIT @n";
            cmd.Parameters.AddWithValue("@n", query.N);

            cmd.CommandText = sql;

            var items = new List<TopNItem>();
            var rank = 1;

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // An interface_id that is not a GUID is reported as Guid.Empty, a missing name
                // stays null, and a NULL value becomes 0.
                items.Add(new TopNItem
                {
                    InterfaceId = Guid.TryParse(reader.GetString(0), out var gid) ? gid : Guid.Empty,
                    InterfaceName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Value = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    Rank = rank++,
                });
            }

            var result = new TopNResult
            {
                Metric = query.Metric,
                N = query.N,
                Items = items,
            };

            result = _kAnonymityFilter.Apply(result);

            return Result<TopNResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SQLite top-N query failed");
            return Result<TopNResult>.Failure($"Query failed: {ex.Message}");
        }
    }

    public async Task<Result<FilteredResult>> QueryFilteredAsync(
        FilterQuery query, CancellationToken ct = default)
    {
        try
        {
            // WHERE 1=1 lets each optional filter below be appended as "AND ..." without tracking
            // which one comes first.
            var sql = "SELECT h.interface_id, i.name,\r\n" +
                      "                    SUM(h.messages_total) AS messages_total,\r\n" +
                      "                    SUM(h.messages_passed) AS messages_passed,\r\n" +
                      "                    SUM(h.messages_failed) AS messages_failed,\r\n" +
                      "                    AVG(h.avg_processing_ms) AS avg_processing_ms\r\n" +
                      "                FROM analytics_hourly_summary h\r\n" +
                      "                LEFT JOIN analytics_interfaces i ON i.id = h.interface_id\r\n" +
                      "                WHERE 1=1";

            using var cmd = _connection.CreateCommand();

            if (query.InterfaceId.HasValue)
            {
                sql += " AND h.interface_id = @interfaceId";
                cmd.Parameters.AddWithValue("@interfaceId", query.InterfaceId.Value.ToString());
            }

            if (query.OrgId.HasValue)
            {
                sql += " AND i.org_id = @orgId";
                cmd.Parameters.AddWithValue("@orgId", query.OrgId.Value.ToString());
            }

            // Since and Until are optional here; leaving one out leaves that side of the range
            // open.
            if (query.Since.HasValue)
            {
                sql += " AND h.hour_bucket >= @since";
                cmd.Parameters.AddWithValue("@since", query.Since.Value.UtcDateTime.ToString("yyyy-MM-dd HH:00"));
            }

            if (query.Until.HasValue)
            {
                sql += " AND h.hour_bucket <= @until";
                cmd.Parameters.AddWithValue("@until", query.Until.Value.AddTicks(-1).UtcDateTime.ToString("yyyy-MM-dd HH:00"));
            }

            // The total counts the groups that k-anonymity keeps, on every page.
            var countSql = $"SELECT COUNT(*) FROM ({sql} GROUP BY h.interface_id, i.name HAVING SUM(h.messages_total) >= @minK)";
            // The count query was built from sql before GROUP BY, ORDER BY and LIMIT were
            // appended, so it counts every group whose summed messages_total reaches MinK, not
            // just one page.
            cmd.Parameters.AddWithValue("@minK", _kAnonymityFilter.MinK);
            sql += " GROUP BY h.interface_id, i.name ORDER BY messages_total DESC";
            sql += " LIMIT @limit OFFSET @offset";
            cmd.Parameters.AddWithValue("@limit", query.Limit);
            cmd.Parameters.AddWithValue("@offset", query.Offset);

            // The count and the page share one command and parameter list; only the command text
            // is swapped, so the count executes first.
            cmd.CommandText = countSql;
            var totalCount = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));

            cmd.CommandText = sql;

            var rows = new List<FilteredRow>();

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                rows.Add(new FilteredRow
                {
                    InterfaceId = Guid.TryParse(reader.GetString(0), out var gid) ? gid : Guid.Empty,
                    InterfaceName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    MessagesTotal = reader.GetInt64(2),
                    MessagesPassed = reader.GetInt64(3),
                    MessagesFailed = reader.GetInt64(4),
                    AvgProcessingMs = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                });
            }

            var result = new FilteredResult
            {
                Rows = rows,
                TotalCount = totalCount,
            };

            // TotalCount is set again after filtering, so it holds the SQL count across all pages
            // whatever the filter does to it.
            result = _kAnonymityFilter.Apply(result) with { TotalCount = totalCount };

            return Result<FilteredResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SQLite filtered query failed");
            return Result<FilteredResult>.Failure($"Query failed: {ex.Message}");
        }
    }

    public async Task<Result<DashboardData>> GetDashboardAsync(
        string template, DateTimeOffset since, DateTimeOffset until,
        Guid? orgId = null, CancellationToken ct = default)
    {
        // Collect the data needed for the dashboard
        var throughputResult = await QueryTimeSeriesAsync(
            new TimeSeriesQuery { Since = since, Until = until, Granularity = "1h", Metric = "messages_total" },
            ct);

        var errorResult = await QueryTimeSeriesAsync(
            new TimeSeriesQuery { Since = since, Until = until, Granularity = "1h", Metric = "messages_failed" },
            ct);

        var latencyResult = await QueryTimeSeriesAsync(
            new TimeSeriesQuery { Since = since, Until = until, Granularity = "1h", Metric = "avg_processing_ms" },
            ct);

        // The three series use hourly granularity and no org; orgId narrows only this list of the
        // ten interfaces with the most failures and the summary table.
        var topFailingResult = await QueryTopNAsync(
            new TopNQuery { Since = since, Until = until, Metric = "messages_failed", N = 10, OrgId = orgId },
            ct);

        var summaryResult = await QueryFilteredAsync(
            new FilterQuery { Since = since, Until = until, OrgId = orgId },
            ct);

        // All five queries have already run; the first failure in this order is returned, and any
        // later errors are dropped.
        if (throughputResult.IsFailure) return Result<DashboardData>.Failure(throughputResult.Error);
        if (errorResult.IsFailure) return Result<DashboardData>.Failure(errorResult.Error);
        if (latencyResult.IsFailure) return Result<DashboardData>.Failure(latencyResult.Error);
        if (topFailingResult.IsFailure) return Result<DashboardData>.Failure(topFailingResult.Error);
        if (summaryResult.IsFailure) return Result<DashboardData>.Failure(summaryResult.Error);

        return Result<DashboardData>.Success(new DashboardData
        {
            Template = template,
            ThroughputSeries = throughputResult.Value,
            ErrorSeries = errorResult.Value,
            LatencySeries = latencyResult.Value,
            TopFailing = topFailingResult.Value,
            Summary = summaryResult.Value,
        });
    }

    // -- Private helpers -------------------------------------------------------

    private static string SelectTable(string granularity) =>
        granularity switch
        {
            "1d" => "analytics_daily_summary",
            "1h" => "analytics_hourly_summary",
            _ => "analytics_hourly_summary", // 1m, 5m, 15m use hourly
        };

    /// <summary>
    /// Only the daily table uses day_bucket; any other table name maps to hour_bucket.
    /// </summary>
    private static string GetBucketColumn(string table) =>
        table == "analytics_daily_summary" ? "day_bucket" : "hour_bucket";

    private static string BuildBucketExpression(string granularity, string table)
    {
        // For each granularity this names the same column that GetBucketColumn picks for
        // SelectTable's table, so 1m, 5m and 15m requests return one point per hour.
        return granularity switch
        {
            "1d" => "day_bucket",
            "1h" => "hour_bucket",
            "5m" or "15m" or "1m" => "hour_bucket", // Fallback to hourly for sub-hour
            _ => "hour_bucket",
        };
    }

    /// <summary>
    /// The result is interpolated into SQL, so only these fixed names can reach it; an unlisted
    /// metric falls back to messages_total.
    /// </summary>
    private static string MapMetricColumn(string metric, string table) =>
        metric switch
        {
            "messages_total" => "messages_total",
            "messages_passed" => "messages_passed",
            "messages_failed" => "messages_failed",
            "messages_warned" => "messages_warned",
            "avg_processing_ms" => "avg_processing_ms",
            _ => "messages_total",
        };

    private static string FormatTimestamp(DateTimeOffset ts, string granularity)
    {
        // Converts to UTC first so the text lines up with UTC buckets; "1d" keeps only the date,
        // and other granularities cut to the hour, so 14:37:59 becomes "14:00".
        return granularity == "1d"
            ? ts.UtcDateTime.ToString("yyyy-MM-dd")
            : ts.UtcDateTime.ToString("yyyy-MM-dd HH:00");
    }

    private static DateTimeOffset ParseBucketToOffset(string bucket)
    {
        // Bucket text without an offset is read as UTC; text that fails to parse yields
        // DateTimeOffset.MinValue instead of failing the query.
        if (DateTime.TryParse(bucket, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return new DateTimeOffset(dt.ToUniversalTime(), TimeSpan.Zero);
        return DateTimeOffset.MinValue;
    }
}
