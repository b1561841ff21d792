/*
 * Runs analytics queries against PostgreSQL: hourly or minute time series over pre-aggregated
 * metric tables, a ranked top-N of interfaces, and a paged per-interface summary over raw
 * messages. Each query method builds its SQL text and its parameter list together, appending
 * optional filter clauses, then opens a connection from the shared data source and reads rows into
 * result objects. Any exception is logged and returned as a failure Result. For time series, the
 * Timescale detector decides both the table read and the bucketing expression, through SelectTable
 * and BuildBucketExpression. GetDashboardAsync runs five of these queries one after another and
 * returns the first failure in a fixed order.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using Belrorex.Core;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// PostgreSQL implementation of IAnalyticsQueryEngine.
/// </summary>
public sealed class PostgresAnalyticsQueryEngine : IAnalyticsQueryEngine
{
    /// <summary>
    /// Shared by every call; each query opens and disposes its own connection from it, so no
    /// connection outlives a method.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Asked on every time-series call, so the table and bucket function are chosen per query
    /// rather than once at construction.
    /// </summary>
    private readonly ITimescaleDetector _timescaleDetector;
    private readonly ILogger<PostgresAnalyticsQueryEngine> _logger;

    public PostgresAnalyticsQueryEngine(
        NpgsqlDataSource dataSource,
        ITimescaleDetector timescaleDetector,
        ILogger<PostgresAnalyticsQueryEngine> logger)
    {
        _dataSource = dataSource;
        _timescaleDetector = timescaleDetector;
        _logger = logger;
    }

    public async Task<Result<TimeSeriesResult>> QueryTimeSeriesAsync(TimeSeriesQuery query, CancellationToken ct = default)
    {
        // Validation sits outside the try block, so bad input returns a Validation error without
        // opening a connection or logging.
        if (!Granularity.IsValid(query.Granularity))
            return Result<TimeSeriesResult>.Failure(Error.Validation($"Invalid granularity '{query.Granularity}'"));

        if (!MetricColumn.IsValid(query.Metric))
            return Result<TimeSeriesResult>.Failure(Error.Validation($"Invalid metric '{query.Metric}'"));

        try
        {
            var hasTimescale = await _timescaleDetector.IsAvailableAsync(ct);
            var table = SelectTable(query.Granularity, hasTimescale);
            var bucketExpression = BuildBucketExpression(query.Granularity, hasTimescale);
            // Only avg_processing_ms is averaged across rows; summing per-row averages would
            // inflate them. For example, two rows with 10 and 20 ms give 15, whereas SUM would
            // give 30. Every other metric is summed.
            var aggFunc = query.Metric == "avg_processing_ms" ? "AVG" : "SUM";
            var metricCol = query.Metric;

            // Table, metric and bucket expression are interpolated because identifiers cannot be
            // bound as parameters; only times and ids travel as parameters. The WHERE clause tests
            // the stored bucket column, not the regrouped expression.
            var sql = $@"
                SELECT {bucketExpression} AS bucket, {aggFunc}({metricCol}) AS value
                FROM {table}
                WHERE bucket >= @since AND bucket < @until";

            // The range is half-open: a row exactly at Until is excluded, one exactly at Since is
            // included.
            var parameters = new List<NpgsqlParameter>
            {
                new("since", query.Since.UtcDateTime),
                new("until", query.Until.UtcDateTime),
            };

            if (query.InterfaceId.HasValue)
            {
                sql += " AND interface_id = @interfaceId";
                parameters.Add(new("interfaceId", query.InterfaceId.Value));
            }

            if (query.OrgId.HasValue)
            {
                // The org filter goes through a subquery on interfaces, so the metrics table only
                // needs interface_id. When both this filter and the interface filter are set, they
                // are ANDed.
                sql += " AND interface_id IN (SELECT id FROM interfaces WHERE org_id = @orgId)";
                parameters.Add(new("orgId", query.OrgId.Value));
            }

            // GROUP BY repeats the full expression, while ORDER BY uses the output alias, so
            // points come out oldest first.
            sql += $" GROUP BY {bucketExpression} ORDER BY bucket";

            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters.ToArray());

            var dataPoints = new List<TimeSeriesDataPoint>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The bucket is read as a DateTime and pinned to offset zero. A NULL aggregate
                // becomes 0 rather than being dropped.
                dataPoints.Add(new TimeSeriesDataPoint
                {
                    Bucket = new DateTimeOffset(reader.GetDateTime(0), TimeSpan.Zero),
                    Value = reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
                });
            }

            return Result<TimeSeriesResult>.Success(new TimeSeriesResult
            {
                Metric = query.Metric,
                Granularity = query.Granularity,
                DataPoints = dataPoints,
                Since = query.Since,
                Until = query.Until,
            });
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends here and is returned rather than
            // rethrown, so callers must check the Result.
            _logger.LogError(ex, "Time-series query failed");
            return Result<TimeSeriesResult>.Failure("Query failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Always reads metrics_1m, whatever Timescale reports, and ranks interfaces by the aggregated
    /// metric over the range.
    /// </summary>
    public async Task<Result<TopNResult>> QueryTopNAsync(TopNQuery query, CancellationToken ct = default)
    {
        if (!MetricColumn.IsValid(query.Metric))
            return Result<TopNResult>.Failure(Error.Validation($"Invalid metric '{query.Metric}'"));

        try
        {
            var aggFunc = query.Metric == "avg_processing_ms" ? "AVG" : "SUM";
            var metricCol = query.Metric;

            var sql = $@"
                SELECT m.interface_id, i.name, {aggFunc}(m.{metricCol}) AS value
                FROM metrics_1m m
                JOIN interfaces i ON i.id = m.interface_id
                WHERE m.bucket >= @since AND m.bucket < @until";

            var parameters = new List<NpgsqlParameter>
            {
                new("since", query.Since.UtcDateTime),
                new("until", query.Until.UtcDateTime),
            };

            if (query.OrgId.HasValue)
            {
                sql += " AND i.org_id = @orgId";
                parameters.Add(new("orgId", query.OrgId.Value));
            }

            // The limit is bound as @n. With DESC ordering, the largest value comes first; the
            // query does not fix the order among equal values.
            sql += " GROUP BY m.interface_id, i.name ORDER BY value DESC LIMIT @n";
            parameters.Add(new("n", query.N));

            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters.ToArray());

            var items = new List<TopNItem>();
            // Rank follows read order starting at 1, so ties still get distinct consecutive ranks.
            var rank = 1;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                items.Add(new TopNItem
                {
                    InterfaceId = reader.GetGuid(0),
                    InterfaceName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Value = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    Rank = rank++,
                });
            }

            return Result<TopNResult>.Success(new TopNResult
            {
                Metric = query.Metric,
                N = query.N,
                Items = items,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Top-N query failed");
            return Result<TopNResult>.Failure("Query failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Every filter is optional and nothing is validated up front. With no filters set, all
    /// messages are grouped per interface.
    /// </summary>
    public async Task<Result<FilteredResult>> QueryFilteredAsync(FilterQuery query, CancellationToken ct = default)
    {
        try
        {
            // WHERE 1=1 lets each optional filter append with " AND" without tracking whether it
            // is the first condition.
            var sql = @"
                SELECT m.interface_id, i.name,
                    COUNT(*) AS messages_total,
                    COUNT(*) FILTER (WHERE m.validation_status = 'passed') AS messages_passed,
                    COUNT(*) FILTER (WHERE m.validation_status = 'failed') AS messages_failed,
                    AVG(m.processing_time_ms) AS avg_processing_ms
                FROM messages m
                JOIN interfaces i ON i.id = m.interface_id
                WHERE 1=1";

            var parameters = new List<NpgsqlParameter>();

            if (query.InterfaceId.HasValue)
            {
                sql += " AND m.interface_id = @interfaceId";
                parameters.Add(new("interfaceId", query.InterfaceId.Value));
            }

            if (query.OrgId.HasValue)
            {
                sql += " AND i.org_id = @orgId";
                parameters.Add(new("orgId", query.OrgId.Value));
            }

            if (query.Since.HasValue)
            {
                sql += " AND m.received_at >= @since";
                parameters.Add(new("since", query.Since.Value.UtcDateTime));
            }

            if (query.Until.HasValue)
            {
                sql += " AND m.received_at < @until";
                parameters.Add(new("until", query.Until.Value.UtcDateTime));
            }

            if (query.MessageType != null)
            {
                sql += " AND m.message_type = @messageType";
                parameters.Add(new("messageType", query.MessageType));
            }

            if (query.ValidationStatus != null)
            {
                sql += " AND m.validation_status = @validationStatus";
                parameters.Add(new("validationStatus", query.ValidationStatus));
            }

            // Limit and Offset page over interface groups, not over individual messages. The total
            // counts every matching group, not just those on this page.
            var countSql = $"SELECT COUNT(*) FROM ({sql} GROUP BY m.interface_id, i.name) AS groups";
            // Pages are ordered by message count, busiest first. For example, Limit 20 and Offset
            // 40 return the 41st to 60th groups.
            sql += " GROUP BY m.interface_id, i.name ORDER BY messages_total DESC LIMIT @limit OFFSET @offset";
            parameters.Add(new("limit", query.Limit));
            parameters.Add(new("offset", query.Offset));

            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var countCmd = new NpgsqlCommand(countSql, conn);
            // The count command gets clones because an NpgsqlParameter can belong to only one
            // command's collection; adding the same instances to both commands would throw.
            countCmd.Parameters.AddRange(parameters.Select(parameter => parameter.Clone()).ToArray());
            // The count runs before the page reader is opened, because a single connection can
            // have only one active reader. The bigint COUNT is narrowed to int.
            var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync(ct));

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters.ToArray());

            var rows = new List<FilteredRow>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // COUNT columns are bigint, hence GetInt64. AVG is NULL when no processing time is
                // present, and that stays null here, unlike the time-series path, which turns NULL
                // into 0.
                rows.Add(new FilteredRow
                {
                    InterfaceId = reader.GetGuid(0),
                    InterfaceName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    MessagesTotal = reader.GetInt64(2),
                    MessagesPassed = reader.GetInt64(3),
                    MessagesFailed = reader.GetInt64(4),
                    AvgProcessingMs = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                });
            }

            return Result<FilteredResult>.Success(new FilteredResult
            {
                Rows = rows,
                TotalCount = totalCount,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Filtered query failed");
            return Result<FilteredResult>.Failure("Query failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The template string is only copied into the result; it does not shape any query. All five
    /// queries are awaited in sequence, and each runs even if an earlier one failed.
    /// </summary>
    public async Task<Result<DashboardData>> GetDashboardAsync(string template, DateTimeOffset since, DateTimeOffset until, Guid? orgId = null, CancellationToken ct = default)
    {
        // The three series share hourly granularity and the same range, so their buckets line up
        // point for point.
        var throughputResult = await QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            Since = since,
            Until = until,
            Granularity = "1h",
            Metric = "messages_total",
        }, ct);

        var errorResult = await QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            Since = since,
            Until = until,
            Granularity = "1h",
            Metric = "messages_failed",
        }, ct);

        var latencyResult = await QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            Since = since,
            Until = until,
            Granularity = "1h",
            Metric = "avg_processing_ms",
        }, ct);

        var topFailingResult = await QueryTopNAsync(new TopNQuery
        {
            Since = since,
            Until = until,
            Metric = "messages_failed",
            N = 10,
            OrgId = orgId,
        }, ct);

        var filteredResult = await QueryFilteredAsync(new FilterQuery
        {
            Since = since,
            Until = until,
            OrgId = orgId,
        }, ct);

        // Failures are checked only after all five queries have finished. The first failing query
        // in this order decides the error returned.
        if (throughputResult.IsFailure) return Result<DashboardData>.Failure(throughputResult.Error);
        if (errorResult.IsFailure) return Result<DashboardData>.Failure(errorResult.Error);
        if (latencyResult.IsFailure) return Result<DashboardData>.Failure(latencyResult.Error);
        if (topFailingResult.IsFailure) return Result<DashboardData>.Failure(topFailingResult.Error);
        if (filteredResult.IsFailure) return Result<DashboardData>.Failure(filteredResult.Error);

        // The null-forgiving operators rely on each Result holding a Value once IsFailure is
        // false.
        return Result<DashboardData>.Success(new DashboardData
        {
            Template = template,
            ThroughputSeries = throughputResult.Value!,
            ErrorSeries = errorResult.Value!,
            LatencySeries = latencyResult.Value!,
            TopFailing = topFailingResult.Value!,
            Summary = filteredResult.Value!,
        });
    }

    /// <summary>
    /// Minute granularities read the one-minute table and hourly or daily ones read an hourly
    /// table, with a separate name when Timescale is present. Unknown values fall back to
    /// metrics_1m. A 1d query therefore rolls up hourly rows through the bucket expression.
    /// </summary>
    private static string SelectTable(string granularity, bool hasTimescale)
    {
        return granularity switch
        {
            "1m" => "metrics_1m",
            "5m" => "metrics_1m",
            "15m" => "metrics_1m",
            "1h" => hasTimescale ? "metrics_1h_agg" : "metrics_1h",
            "1d" => hasTimescale ? "metrics_1h_agg" : "metrics_1h",
            _ => "metrics_1m",
        };
    }

    /// <summary>
    /// Returns an SQL fragment that regroups the stored bucket column into the requested width;
    /// SelectTable must already have chosen a table with that column.
    /// </summary>
    private static string BuildBucketExpression(string granularity, bool hasTimescale)
    {
        if (hasTimescale)
        {
            // TimescaleDB: use time_bucket
            var interval = Granularity.ToInterval(granularity);
            // The interval is written into the SQL text inside quotes, not bound as a parameter.
            return $"time_bucket('{interval}', bucket)";
        }

        // Standard PostgreSQL: use date_trunc where possible
        var precision = Granularity.ToDateTruncPrecision(granularity);
        // A null precision means date_trunc has no matching unit, so the epoch arithmetic below
        // takes over.
        if (precision != null)
            return $"date_trunc('{precision}', bucket)";

        // For non-truncatable granularities (5m, 15m), floor to epoch
        return granularity switch
        {
            "5m" =>
                "to_timestamp(floor(extract(epoch from bucket) / 300) * 300)",
            "15m" =>
                "to_timestamp(floor(extract(epoch from bucket) / 900) * 900)",
            _ =>
                "to_timestamp(floor(extract(epoch from bucket) / 3600) * 3600)", // fallback
        };
    }
}
