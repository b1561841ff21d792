/*
 * Answers analytics queries for the loft's read side over two SQLite databases: throughput, a
 * diurnal profile, alert history and message totals come from the metrics database, while the
 * message mix, drift tokens and code distributions come from the intelligence database. Most
 * public queries follow the same path: they resolve an interface scope, open a fresh connection,
 * and return an empty success when the source table is missing. Otherwise they read rows, filter
 * them by scope in memory, group them per interface in case-insensitive dictionaries, and sort the
 * groups by interface id. Helper methods supply bucket keys, timestamp parsing, table checks and
 * per-interface follow-up queries that reuse the already open connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// The SQLite read model: opens its own <see cref="SqliteConnection"/> per query
/// (<c>PRAGMA busy_timeout=5000</c> covers the window where a background writer
/// has the metrics or intelligence database open), and degrades to an empty
/// report rather than throwing when a source table does not exist yet.
/// </summary>
/// <remarks>
/// Throughput, the diurnal profile and the alert history read the metrics
/// database (<c>loft_*_metrics</c> / <c>loft_alerts</c>); the message mix and the
/// code distribution read the separate intelligence database
/// (<c>loft_field_shape_buckets</c> / <c>loft_field_shapes</c>).
/// <see cref="GetDriftTimelineAsync"/> opens both. Results are interface-id keyed;
/// the group of each interface travels on every row via <see cref="IInterfaceGroupResolver"/>.
/// </remarks>
public sealed class SqliteNetworkIntelligenceReadModel : INetworkIntelligenceReadModel
{
    /// <summary>
    /// Error code returned by GetCodeDistributionAsync when VLaneAllowlist has no register row for
    /// the requested field path.
    /// </summary>
    public const string LeafNotAllowlisted = "LEAF_NOT_ALLOWLISTED";
    /// <summary>
    /// Error code returned by ResolveScope when the group resolver returns null for the requested
    /// group.
    /// </summary>
    public const string UnknownGroup = "UNKNOWN_GROUP";

    /// <summary>
    /// Only the metrics and intelligence connection strings are kept; no connection is held between
    /// calls, because each query opens its own through OpenAsync and disposes it.
    /// </summary>
    private readonly string _metricsConnectionString;
    private readonly string _intelligenceConnectionString;
    private readonly IInterfaceGroupResolver _groups;
    /// <summary>
    /// Optional; when it is null, TokenCapFor falls back to a default IntelligenceConfiguration.
    /// </summary>
    private readonly Belrorex.Loft.Intelligence.IntelligenceConfigurationStore? _intelligenceConfig;
    private readonly ILogger<SqliteNetworkIntelligenceReadModel> _logger;

    public SqliteNetworkIntelligenceReadModel(
        string metricsConnectionString,
        string intelligenceConnectionString,
        IInterfaceGroupResolver groups,
        ILogger<SqliteNetworkIntelligenceReadModel> logger,
        Belrorex.Loft.Intelligence.IntelligenceConfigurationStore? intelligenceConfig = null)
    {
        _metricsConnectionString = metricsConnectionString;
        _intelligenceConnectionString = intelligenceConnectionString;
        _groups = groups;
        _logger = logger;
        _intelligenceConfig = intelligenceConfig;
    }

    /// <summary>
    /// Reads the per-interface distinct-token cap, using a default configuration when there is no
    /// store or the store returns null for the interface. The drift query's muted-leaf HAVING
    /// clause and the AtTokenCap flag in the code distribution both use this cap, so they agree on
    /// the threshold.
    /// </summary>
    private int TokenCapFor(string interfaceId)
        => (_intelligenceConfig?.GetConfig(interfaceId) ?? new Belrorex.Loft.Intelligence.IntelligenceConfiguration()).FieldDriftMaxPatternsPerLeaf;

    /// <summary>
    /// Passes the resolver's group report through unchanged, without touching either database.
    /// </summary>
    public InterfaceGroupReport GetGroups() => _groups.Groups();

    // ------------------------------------------------------------------
    // 2.1 Throughput
    // ------------------------------------------------------------------

    public async Task<Result<ThroughputReport>> GetThroughputAsync(AnalyticsQuery query, CancellationToken ct = default)
    {
        // The scope is resolved before any connection is opened, so an unknown group fails without
        // any database access.
        var scope = ResolveScope(query.InterfaceId, query.Group);
        if (scope.IsFailure) return Result<ThroughputReport>.Failure(scope.Error);

        // Minute selects loft_minute_metrics/minute_bucket, Day selects
        // loft_daily_metrics/day_bucket, and any other granularity falls back to the hourly table.
        var (table, bucketColumn) = BucketTable(query.Granularity);
        // The case-insensitive comparer merges rows whose interface ids differ only in case into
        // one series.
        var series = new Dictionary<string, List<ThroughputPoint>>(StringComparer.OrdinalIgnoreCase);

        await using var conn = await OpenAsync(_metricsConnectionString, ct);

        // A missing bucket table still yields a success with the R1 provenance, so callers see an
        // empty report rather than an error.
        if (!await TableExistsAsync(conn, table, ct))
        {
            return Result<ThroughputReport>.Success(new ThroughputReport(
                new AnalyticsWindow(query.From, query.To, query.Granularity),
                Array.Empty<InterfaceThroughput>(),
                new[] { MetricProvenance.From(MetricRegister.R1Throughput) }));
        }

        await using (var cmd = conn.CreateCommand())
        {
            // Only the fixed table and column names from BucketTable are interpolated; the bounds
            // go in as parameters. The bucket keys are compared as text, which works because the
            // fixed-width key format sorts in time order.
            cmd.CommandText =
                $"SELECT interface_id, {bucketColumn}, messages_processed, errors, successes\r\n" +
                $"FROM {table}\r\n" +
                $"WHERE {bucketColumn} >= @from AND {bucketColumn} <= @to\r\n" +
                $"ORDER BY {bucketColumn};";
            // Both bounds are truncated to the bucket key. At Hour granularity a From of 10:37
            // becomes the 10:00 key, so the partial bucket that contains From is included; a To of
            // 14:05 becomes 14:00, so that bucket is included too.
            cmd.Parameters.AddWithValue("@from", BucketKey(query.From, query.Granularity));
            cmd.Parameters.AddWithValue("@to", BucketKey(query.To, query.Granularity));

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var interfaceId = reader.GetString(0);
                // Scope filtering happens here in memory rather than in SQL. Rows whose bucket
                // text does not match the granularity's exact format are dropped silently.
                if (!scope.Value.Includes(interfaceId) || !TryParseBucket(reader.GetString(1), query.Granularity, out var bucket))
                    continue;

                if (!series.TryGetValue(interfaceId, out var points))
                {
                    points = new List<ThroughputPoint>();
                    series[interfaceId] = points;
                }
                // Points keep the row order from the ORDER BY clause, so each interface's series
                // is in ascending bucket order.
                points.Add(new ThroughputPoint(bucket, reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4)));
            }
        }

        // The window length is rounded to whole hours and clamped at zero, so a 48-hour window
        // gives 48 and a To earlier than From gives 0.
        var hoursInWindow = Math.Max(0, (int)Math.Round((query.To - query.From).TotalHours));
        var interfaces = new List<InterfaceThroughput>();
        // Interfaces are emitted in case-insensitive id order, and only interfaces that had at
        // least one row appear.
        foreach (var (interfaceId, points) in series.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            var totalMessages = points.Sum(p => p.MessagesProcessed);
            var totalErrors = points.Sum(p => p.Errors);
            // This is one extra query per interface on the same open connection. It always reads
            // the hourly table, whatever granularity was requested.
            var hoursWithTraffic = await CountHoursWithTrafficAsync(conn, interfaceId, query, ct);
            interfaces.Add(new InterfaceThroughput(
                interfaceId,
                _groups.GroupFor(interfaceId),
                points,
                totalMessages,
                totalErrors,
                totalMessages > 0 ? Math.Round((double)totalErrors / totalMessages * 100, 4) : 0,
                _groups.ValidationModeFor(interfaceId),
                hoursWithTraffic,
                hoursInWindow));
        }

        // The R1 provenance carries the granularity label, for example "hour buckets" for Hour.
        return Result<ThroughputReport>.Success(new ThroughputReport(
            new AnalyticsWindow(query.From, query.To, query.Granularity),
            interfaces,
            new[]
            {
                MetricProvenance.From(MetricRegister.R1Throughput, $"{query.Granularity.ToString().ToLowerInvariant()} buckets"),
                MetricProvenance.From(MetricRegister.R2ErrorRate),
                MetricProvenance.From(MetricRegister.R15aHoursWithTraffic),
            }));
    }

    /// <summary>
    /// Counts the hourly rows with a positive message count for one interface inside the window,
    /// using hour keys whatever the query's granularity. It returns 0 when the hourly table does
    /// not exist.
    /// </summary>
    private static async Task<int> CountHoursWithTrafficAsync(SqliteConnection conn, string interfaceId, AnalyticsQuery query, CancellationToken ct)
    {
        if (!await TableExistsAsync(conn, "loft_hourly_metrics", ct)) return 0;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM loft_hourly_metrics\r\n" +
            "WHERE interface_id = @iid AND messages_processed > 0\r\n" +
            "  AND hour_bucket >= @from AND hour_bucket <= @to;";
        cmd.Parameters.AddWithValue("@iid", interfaceId);
        cmd.Parameters.AddWithValue("@from", BucketKey(query.From, BucketGranularity.Hour));
        cmd.Parameters.AddWithValue("@to", BucketKey(query.To, BucketGranularity.Hour));
        var scalar = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) comes back as a 64-bit value and is narrowed to int here; a null scalar becomes
        // 0.
        return Convert.ToInt32(scalar ?? 0);
    }

    // ------------------------------------------------------------------
    // 2.2 Diurnal profile
    // ------------------------------------------------------------------

    public async Task<Result<DiurnalReport>> GetDiurnalProfileAsync(AnalyticsQuery query, CancellationToken ct = default)
    {
        // As with throughput, a failed scope returns before any connection is opened.
        var scope = ResolveScope(query.InterfaceId, query.Group);
        if (scope.IsFailure) return Result<DiurnalReport>.Failure(scope.Error);

        // interface -> hour_of_day (0..23) -> (summed messages, distinct days seen)
        var cells = new Dictionary<string, Dictionary<int, (long Sum, HashSet<string> Days)>>(StringComparer.OrdinalIgnoreCase);
        // Collects every distinct day on which an interface had any hourly row; the size of this
        // set decides HasSufficientHistory.
        var daysPerInterface = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        await using var conn = await OpenAsync(_metricsConnectionString, ct);

        // The profile is always built from hourly rows, so the empty window it reports uses Hour
        // granularity regardless of the query.
        if (!await TableExistsAsync(conn, "loft_hourly_metrics", ct))
        {
            return Result<DiurnalReport>.Success(new DiurnalReport(
                new AnalyticsWindow(query.From, query.To, BucketGranularity.Hour),
                Array.Empty<InterfaceDiurnalProfile>(),
                MetricProvenance.From(MetricRegister.R3Diurnal)));
        }

        await using (var cmd = conn.CreateCommand())
        {
            // The query's granularity is ignored here; bucket keys are always hour keys.
            cmd.CommandText =
                "SELECT interface_id, hour_bucket, messages_processed\r\n" +
                "FROM loft_hourly_metrics\r\n" +
                "WHERE hour_bucket >= @from AND hour_bucket <= @to\r\n" +
                "ORDER BY hour_bucket;";
            cmd.Parameters.AddWithValue("@from", BucketKey(query.From, BucketGranularity.Hour));
            cmd.Parameters.AddWithValue("@to", BucketKey(query.To, BucketGranularity.Hour));

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var interfaceId = reader.GetString(0);
                if (!scope.Value.Includes(interfaceId)) continue;

                var bucketRaw = reader.GetString(1);
                if (!TryParseBucket(bucketRaw, BucketGranularity.Hour, out var bucket)) continue;
                // Because the bucket is parsed as universal and kept universal, the hour of day is
                // the hour written in the key, with no local-time shift.
                var hourOfDay = bucket.Hour;
                // The first ten characters are the yyyy-MM-dd part; the successful parse above
                // guarantees the string is at least that long.
                var day = bucketRaw[..10];

                if (!cells.TryGetValue(interfaceId, out var hours))
                {
                    hours = new Dictionary<int, (long, HashSet<string>)>();
                    cells[interfaceId] = hours;
                }
                if (!daysPerInterface.TryGetValue(interfaceId, out var days))
                {
                    days = new HashSet<string>(StringComparer.Ordinal);
                    daysPerInterface[interfaceId] = days;
                }
                days.Add(day);

                // The tuple is a value copy, so the updated sum has to be written back, while the
                // HashSet of days is a shared reference that the Add call changes in place.
                var cell = hours.TryGetValue(hourOfDay, out var existing) ? existing : (0L, new HashSet<string>(StringComparer.Ordinal));
                cell.Item2.Add(day);
                hours[hourOfDay] = (cell.Item1 + reader.GetInt64(2), cell.Item2);
            }
        }

        var profiles = new List<InterfaceDiurnalProfile>();
        foreach (var (interfaceId, hours) in cells.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // This is the count of days on which the interface had any row at all, not just rows
            // for a given hour.
            var distinctDays = daysPerInterface[interfaceId].Count;
            // Each hour's average divides its sum only by the days that had a row for that hour.
            // For example, 120 messages at hour 9 spread over 3 days gives 40, and days with no
            // hour-9 row do not dilute it.
            var diurnal = hours
                .OrderBy(kv => kv.Key)
                .Select(kv => new DiurnalCell(
                    kv.Key,
                    kv.Value.Days.Count > 0 ? Math.Round((double)kv.Value.Sum / kv.Value.Days.Count, 4) : 0,
                    kv.Value.Days.Count))
                .ToList();

            // A profile counts as having sufficient history once the interface has rows on at
            // least 7 distinct days.
            profiles.Add(new InterfaceDiurnalProfile(interfaceId, _groups.GroupFor(interfaceId), diurnal, distinctDays, HasSufficientHistory: distinctDays >= 7));
        }

        return Result<DiurnalReport>.Success(new DiurnalReport(
            new AnalyticsWindow(query.From, query.To, BucketGranularity.Hour),
            profiles,
            MetricProvenance.From(MetricRegister.R3Diurnal)));
    }

    // ------------------------------------------------------------------
    // 2.3 Message mix
    // ------------------------------------------------------------------

    public async Task<Result<MessageMixReport>> GetMessageMixAsync(AnalyticsQuery query, CancellationToken ct = default)
    {
        // The scope rules match throughput: an interface id takes precedence over a group, and an
        // unknown group fails early.
        var scope = ResolveScope(query.InterfaceId, query.Group);
        if (scope.IsFailure) return Result<MessageMixReport>.Failure(scope.Error);

        var counts = new Dictionary<string, List<(string MessageType, long Count)>>(StringComparer.OrdinalIgnoreCase);

        // The message mix reads the intelligence database, not the metrics database.
        await using var conn = await OpenAsync(_intelligenceConnectionString, ct);

        if (!await TableExistsAsync(conn, "loft_field_shape_buckets", ct))
        {
            return Result<MessageMixReport>.Success(new MessageMixReport(
                Array.Empty<InterfaceMessageMix>(),
                MetricProvenance.From(MetricRegister.R4MessageMix)));
        }

        await using (var cmd = conn.CreateCommand())
        {
            // This query has no time filter, so the mix covers every row in the bucket table
            // whatever From and To are.
            cmd.CommandText =
                "SELECT interface_id, message_type, message_count\r\n" +
                "FROM loft_field_shape_buckets\r\n" +
                "ORDER BY interface_id, message_count DESC;";

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var interfaceId = reader.GetString(0);
                if (!scope.Value.Includes(interfaceId)) continue;

                if (!counts.TryGetValue(interfaceId, out var list))
                {
                    list = new List<(string, long)>();
                    counts[interfaceId] = list;
                }
                list.Add((reader.GetString(1), reader.GetInt64(2)));
            }
        }

        var mixes = new List<InterfaceMessageMix>();
        foreach (var (interfaceId, list) in counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Each share is a percentage of the interface's total across all its rows. For
            // example, 300 of 1200 messages gives 25, and a zero total gives 0 shares.
            var total = list.Sum(e => e.Count);
            var entries = list
                .OrderByDescending(e => e.Count)
                .Select(e => new MessageMixEntry(e.MessageType, e.Count, total > 0 ? Math.Round((double)e.Count / total * 100, 4) : 0))
                .ToList();
            // Passing a null message type asks for the earliest first_seen across all of the
            // interface's message types.
            var learningStartedAt = await LearningStartedAtAsync(conn, interfaceId, messageType: null, ct);
            mixes.Add(new InterfaceMessageMix(interfaceId, _groups.GroupFor(interfaceId), entries, total, learningStartedAt));
        }

        return Result<MessageMixReport>.Success(new MessageMixReport(mixes, MetricProvenance.From(MetricRegister.R4MessageMix)));
    }

    // ------------------------------------------------------------------
    // 2.4 Drift timeline
    // ------------------------------------------------------------------

    public async Task<Result<DriftTimelineReport>> GetDriftTimelineAsync(DriftQuery query, CancellationToken ct = default)
    {
        // The drift timeline applies no scope or group check; it reads query.InterfaceId and
        // query.MessageType directly.
        var newTokens = new List<DriftTimelineEntry>();
        var mutedLeaves = new List<MutedLeaf>();
        // Stays 0 when either intelligence table is missing or no bucket row matches.
        var bucketMessageCount = 0;

        await using (var intel = await OpenAsync(_intelligenceConnectionString, ct))
        {
            // Both shape tables must exist before any token work is done. If either is missing,
            // the tokens, muted leaves and bucket count stay empty or zero, but the metrics part
            // below still runs.
            if (await TableExistsAsync(intel, "loft_field_shapes", ct) &&
                await TableExistsAsync(intel, "loft_field_shape_buckets", ct))
            {
                await using (var cmd = intel.CreateCommand())
                {
                    cmd.CommandText = "SELECT message_count FROM loft_field_shape_buckets\r\n" +
                                      "WHERE interface_id = @iid AND message_type = @mt;";
                    cmd.Parameters.AddWithValue("@iid", query.InterfaceId);
                    cmd.Parameters.AddWithValue("@mt", query.MessageType);
                    // Only a long scalar is taken; a null result for a missing row leaves 0, and
                    // the value is narrowed to int.
                    if (await cmd.ExecuteScalarAsync(ct) is long n) bucketMessageCount = (int)n;
                }

                await using (var cmd = intel.CreateCommand())
                {
                    // first_seen is compared as text against 'O' round-trip strings. LIMIT is
                    // applied in SQL before the lane filter below, so when value-lane rows are
                    // excluded the timeline can hold fewer than Limit entries.
                    cmd.CommandText =
                        "SELECT field_path, kind, token, first_seen, occurrence_count\r\n" +
                        "FROM loft_field_shapes\r\n" +
                        "WHERE interface_id = @iid AND message_type = @mt\r\n" +
                        "  AND first_seen >= @from AND first_seen <= @to\r\n" +
                        "ORDER BY first_seen\r\n" +
                        "LIMIT @limit;";
                    cmd.Parameters.AddWithValue("@iid", query.InterfaceId);
                    cmd.Parameters.AddWithValue("@mt", query.MessageType);
                    cmd.Parameters.AddWithValue("@from", query.From.ToString("O"));
                    cmd.Parameters.AddWithValue("@to", query.To.ToString("O"));
                    cmd.Parameters.AddWithValue("@limit", query.Limit);

                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        // The kind is the first character of the kind column.
                        var kind = reader.GetString(1)[0];
                        // V-lane entries are only included when the query asks for them.
                        if (kind == 'P' || query.IncludeValueLane)
                        {
                            newTokens.Add(new DriftTimelineEntry(
                                reader.GetString(0),
                                kind,
                                reader.GetString(2),
                                ParseTimestamp(reader.GetString(3)),
                                reader.GetInt32(4)));
                        }
                    }
                }

                // A leaf counts as muted once its distinct tokens reach the per-interface cap, the
                // same threshold GetCodeDistributionAsync uses for AtTokenCap.
                await using (var cmd = intel.CreateCommand())
                {
                    // Muted leaves are counted over all time for the message type, not just the
                    // window, and are grouped separately per field path and kind.
                    cmd.CommandText =
                        "SELECT field_path, kind, COUNT(DISTINCT token) AS distinct_tokens\r\n" +
                        "FROM loft_field_shapes\r\n" +
                        "WHERE interface_id = @iid AND message_type = @mt\r\n" +
                        "GROUP BY field_path, kind\r\n" +
                        "HAVING distinct_tokens >= @cap\r\n" +
                        "ORDER BY field_path;";
                    cmd.Parameters.AddWithValue("@iid", query.InterfaceId);
                    cmd.Parameters.AddWithValue("@mt", query.MessageType);
                    cmd.Parameters.AddWithValue("@cap", TokenCapFor(query.InterfaceId));

                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                        mutedLeaves.Add(new MutedLeaf(reader.GetString(0), reader.GetString(1)[0], reader.GetInt32(2)));
                }
            }
        }

        // The intelligence connection is already disposed at this point; the metrics database gets
        // its own connection.
        var driftAlerts = new List<DriftAlertEntry>();
        int newPatternsInWindow;
        long messagesInWindow;

        await using (var metrics = await OpenAsync(_metricsConnectionString, ct))
        {
            if (await TableExistsAsync(metrics, "loft_alerts", ct))
            {
                await using (var cmd = metrics.CreateCommand())
                {
                    // Only 'deviation' alerts for this interface are read, newest first.
                    cmd.CommandText =
                        "SELECT timestamp, severity, summary FROM loft_alerts\r\n" +
                        "WHERE interface_id = @iid AND alert_kind = 'deviation'\r\n" +
                        "  AND timestamp >= @from AND timestamp <= @to\r\n" +
                        "ORDER BY timestamp DESC;";
                    cmd.Parameters.AddWithValue("@iid", query.InterfaceId);
                    cmd.Parameters.AddWithValue("@from", query.From.ToString("O"));
                    cmd.Parameters.AddWithValue("@to", query.To.ToString("O"));

                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        driftAlerts.Add(new DriftAlertEntry(
                            ParseTimestamp(reader.GetString(0)),
                            reader.GetString(1),
                            reader.GetString(2)));
                    }
                }
            }

            // Summed from hourly rows even when loft_alerts is missing; returns 0 when the hourly
            // table is also missing.
            messagesInWindow = await SumMessagesAsync(metrics, query.InterfaceId, query.From, query.To, ct);
        }

        // Only pattern-lane tokens count as new patterns; value-lane entries included for display
        // do not.
        newPatternsInWindow = newTokens.Count(t => t.Kind == 'P');
        var analyticsWindow = new AnalyticsWindow(query.From, query.To, BucketGranularity.Hour);
        // The new-pattern rate is per 1000 messages: 3 new patterns over 12000 messages gives
        // 0.25. It is null rather than 0 when the window has no messages.
        var result = new DriftTimelineReport(
            query.InterfaceId,
            query.MessageType,
            _groups.GroupFor(query.InterfaceId),
            analyticsWindow,
            newTokens,
            driftAlerts,
            mutedLeaves,
            newPatternsInWindow,
            messagesInWindow,
            messagesInWindow > 0 ? Math.Round((double)newPatternsInWindow / messagesInWindow * 1000, 4) : null,
            bucketMessageCount,
            new[]
            {
                MetricProvenance.From(MetricRegister.R6DriftTimeline),
                MetricProvenance.From(MetricRegister.R7NewPatternRate),
            });
        return Result<DriftTimelineReport>.Success(result);
    }

    // ------------------------------------------------------------------
    // 2.5 Code distribution
    // ------------------------------------------------------------------

    public async Task<Result<CodeDistributionReport>> GetCodeDistributionAsync(CodeDistributionQuery query, CancellationToken ct = default)
    {
        // A null register row means the leaf is not on the allowlist; the failure message lists
        // every allowlisted leaf so the caller can correct the path.
        var register = VLaneAllowlist.RegisterRowFor(query.FieldPath);
        if (register is null)
        {
            return Result<CodeDistributionReport>.Failure(Error.Create(
                LeafNotAllowlisted,
                $"'{query.FieldPath}' is not an allowlisted coded leaf. " +
                $"Allowlisted leaves: {string.Join(", ", VLaneAllowlist.Leaves)}."));
        }

        var values = new List<(string Token, int Count)>();

        await using var conn = await OpenAsync(_intelligenceConnectionString, ct);

        // A missing shape table leaves the value list empty, and the call still succeeds with zero
        // totals.
        if (await TableExistsAsync(conn, "loft_field_shapes", ct))
        {
            await using (var cmd = conn.CreateCommand())
            {
                // Reads every value-lane token for this leaf, most frequent first, with no time
                // window.
                cmd.CommandText =
                    "SELECT token, occurrence_count\r\n" +
                    "FROM loft_field_shapes\r\n" +
                    "WHERE interface_id = @iid AND message_type = @mt\r\n" +
                    "  AND field_path = @fp AND kind = 'V'\r\n" +
                    "ORDER BY occurrence_count DESC;";
                cmd.Parameters.AddWithValue("@iid", query.InterfaceId);
                cmd.Parameters.AddWithValue("@mt", query.MessageType);
                cmd.Parameters.AddWithValue("@fp", query.FieldPath);

                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    values.Add((reader.GetString(0), reader.GetInt32(1)));
            }
        }

        // The total covers every returned token, not only the top N. For example, if there are 5
        // tokens and TopN is 2, the two shares are computed against all 5 counts and do not sum to
        // 100.
        var totalOccurrences = values.Sum(v => (long)v.Count);
        // A TopN of zero or less is treated as 1, so at least one entry is returned whenever any
        // token exists.
        var entries = values
            .Take(Math.Max(1, query.TopN))
            .Select(v => new CodeDistributionEntry(v.Token, v.Count, totalOccurrences > 0 ? Math.Round((double)v.Count / totalOccurrences * 100, 4) : 0))
            .ToList();

        var learningStartedAt = await LearningStartedAtAsync(conn, query.InterfaceId, query.MessageType, ct);

        // The distinct-value count and AtTokenCap use the full row list, compared against the same
        // per-interface cap the drift query uses for muting.
        return Result<CodeDistributionReport>.Success(new CodeDistributionReport(
            query.InterfaceId,
            query.MessageType,
            _groups.GroupFor(query.InterfaceId),
            query.FieldPath,
            entries,
            totalOccurrences,
            values.Count,
            AtTokenCap: values.Count >= TokenCapFor(query.InterfaceId),
            learningStartedAt,
            MetricProvenance.From(register)));
    }

    // ------------------------------------------------------------------
    // 2.5 Alert history
    // ------------------------------------------------------------------

    public async Task<Result<AlertHistoryReport>> GetAlertHistoryAsync(AnalyticsQuery query, CancellationToken ct = default)
    {
        // A failed scope returns before the metrics database is opened.
        var scope = ResolveScope(query.InterfaceId, query.Group);
        if (scope.IsFailure) return Result<AlertHistoryReport>.Failure(scope.Error);

        var byInterface = new Dictionary<string, List<AlertHistoryEntry>>(StringComparer.OrdinalIgnoreCase);

        await using var conn = await OpenAsync(_metricsConnectionString, ct);

        if (!await TableExistsAsync(conn, "loft_alerts", ct))
        {
            return Result<AlertHistoryReport>.Success(new AlertHistoryReport(
                new AnalyticsWindow(query.From, query.To, query.Granularity),
                Array.Empty<InterfaceAlertHistory>(),
                new[] { MetricProvenance.From(MetricRegister.R11AlertHistory) }));
        }

        await using (var cmd = conn.CreateCommand())
        {
            // There is no interface filter in SQL; scope filtering is applied per row below, and
            // rows come back newest first.
            cmd.CommandText =
                "SELECT timestamp, severity, alert_kind, message_type, summary, interface_id\r\n" +
                "FROM loft_alerts\r\n" +
                "WHERE timestamp >= @from AND timestamp <= @to\r\n" +
                "ORDER BY timestamp DESC;";
            // The bounds are written in the same 'O' round-trip form as the stored timestamps, so
            // the comparison is a plain string comparison.
            cmd.Parameters.AddWithValue("@from", query.From.ToString("O"));
            cmd.Parameters.AddWithValue("@to", query.To.ToString("O"));

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // interface_id can legitimately be NULL (a global alert); such
                // a row is excluded by any non-empty interface scope but shows
                // up on an unscoped portfolio view.
                var interfaceId = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                if (!scope.Value.Includes(interfaceId)) continue;

                if (!byInterface.TryGetValue(interfaceId, out var list))
                {
                    list = new List<AlertHistoryEntry>();
                    byInterface[interfaceId] = list;
                }
                list.Add(new AlertHistoryEntry(
                    ParseTimestamp(reader.GetString(0)),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetString(4)));
            }
        }

        var histories = new List<InterfaceAlertHistory>();
        foreach (var (interfaceId, alerts) in byInterface.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // One hourly-sum query per interface on the same connection; the result feeds the
            // per-1000 rate below.
            var messages = await SumMessagesAsync(conn, interfaceId, query.From, query.To, ct);
            // Alerts with a null kind are grouped as "unclassified". The groups are ordered by
            // episode count descending, with ties broken by kind name.
            var byKind = alerts
                .GroupBy(a => a.AlertKind ?? "unclassified", StringComparer.OrdinalIgnoreCase)
                .Select(g => new AlertKindCount(g.Key, g.Count()))
                .OrderByDescending(k => k.Episodes)
                .ThenBy(k => k.AlertKind, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The alert rate is per 1000 messages: 5 alerts over 20000 messages gives 0.25. It is
            // null when the interface has no hourly messages in the window.
            histories.Add(new InterfaceAlertHistory(
                interfaceId,
                _groups.GroupFor(interfaceId),
                alerts,
                byKind,
                messages,
                messages > 0 ? Math.Round((double)alerts.Count / messages * 1000, 4) : null));
        }

        return Result<AlertHistoryReport>.Success(new AlertHistoryReport(
            new AnalyticsWindow(query.From, query.To, query.Granularity),
            histories,
            new[]
            {
                MetricProvenance.From(MetricRegister.R11AlertHistory),
                MetricProvenance.From(MetricRegister.R12DuplicateEpisodes),
                MetricProvenance.From(MetricRegister.R13SequenceEpisodes),
                MetricProvenance.From(MetricRegister.R14DeadInterfaceEpisodes),
            }));
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    // Timestamps are stored in the 'O' round-trip form; RoundtripKind keeps their kind.
    private static DateTime ParseTimestamp(string raw) =>
        DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : default;

    /// <summary>
    /// Sums hourly messages for one interface between the hour keys of from and to. COALESCE turns
    /// an empty match into 0, and a missing table also yields 0.
    /// </summary>
    private static async Task<long> SumMessagesAsync(SqliteConnection metrics, string interfaceId, DateTime from, DateTime to, CancellationToken ct)
    {
        if (!await TableExistsAsync(metrics, "loft_hourly_metrics", ct)) return 0;

        await using var cmd = metrics.CreateCommand();
        cmd.CommandText =
            "SELECT COALESCE(SUM(messages_processed), 0) FROM loft_hourly_metrics\r\n" +
            "WHERE interface_id = @iid AND hour_bucket >= @from AND hour_bucket <= @to;";
        cmd.Parameters.AddWithValue("@iid", interfaceId);
        cmd.Parameters.AddWithValue("@from", BucketKey(from, BucketGranularity.Hour));
        cmd.Parameters.AddWithValue("@to", BucketKey(to, BucketGranularity.Hour));
        var scalar = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(scalar ?? 0L);
    }

    /// <summary>
    /// When learning began for a profile: the earliest <c>first_seen</c> in the
    /// shape ledger for the interface, narrowed to one message type when given.
    /// </summary>
    private static async Task<DateTime?> LearningStartedAtAsync(SqliteConnection intelligence, string interfaceId, string? messageType, CancellationToken ct)
    {
        // With no shape table there is no learning start, so the result is null rather than a
        // default date.
        if (!await TableExistsAsync(intelligence, "loft_field_shapes", ct)) return null;

        await using var cmd = intelligence.CreateCommand();
        cmd.CommandText = messageType is null
            ? "SELECT MIN(first_seen) FROM loft_field_shapes WHERE interface_id = @iid;"
            : "SELECT MIN(first_seen) FROM loft_field_shapes WHERE interface_id = @iid AND message_type = @mt;";
        cmd.Parameters.AddWithValue("@iid", interfaceId);
        if (messageType is not null) cmd.Parameters.AddWithValue("@mt", messageType);

        // MIN over no rows returns NULL, which fails the string pattern and yields null, as does
        // text that does not parse.
        return await cmd.ExecuteScalarAsync(ct) is string raw &&
               DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var startedAt)
            ? startedAt
            : null;
    }

    /// <summary>
    /// An interface id takes precedence over a group. With neither present the scope is
    /// unrestricted, represented by a null allowed set.
    /// </summary>
    private Result<InterfaceScope> ResolveScope(string? interfaceId, string? group)
    {
        if (!string.IsNullOrWhiteSpace(interfaceId))
            return Result<InterfaceScope>.Success(new InterfaceScope(new[] { interfaceId }));

        if (string.IsNullOrWhiteSpace(group))
            return Result<InterfaceScope>.Success(new InterfaceScope(null));

        // A null result from the resolver marks an unknown group. An empty but non-null list is
        // accepted and yields a scope that matches no interface.
        var inGroup = _groups.InterfacesInGroup(group);
        if (inGroup is null)
            return Result<InterfaceScope>.Failure(Error.Create(UnknownGroup, $"No source is tagged with group '{group}'."));

        return Result<InterfaceScope>.Success(new InterfaceScope(inGroup));
    }

    /// <summary>
    /// Any granularity other than Minute or Day maps to the hourly table, which matches the
    /// fallback used in BucketKey and TryParseBucket.
    /// </summary>
    private static (string Table, string Column) BucketTable(BucketGranularity granularity) => granularity switch
    {
        BucketGranularity.Minute => ("loft_minute_metrics", "minute_bucket"),
        BucketGranularity.Day => ("loft_daily_metrics", "day_bucket"),
        _ => ("loft_hourly_metrics", "hour_bucket"),
    };

    /// <summary>
    /// Formats a timestamp as the stored bucket key by truncating it. For example, 10:37 becomes
    /// "10:00" at Hour granularity and the whole day at Day granularity. The invariant culture
    /// keeps the digits and separators fixed.
    /// </summary>
    private static string BucketKey(DateTime timestamp, BucketGranularity granularity) => granularity switch
    {
        BucketGranularity.Minute => timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        BucketGranularity.Day => timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        _ => timestamp.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Accepts exactly the formats BucketKey writes. At Hour granularity the minutes must literally
    /// be "00", so any other text fails and the row is skipped.
    /// </summary>
    private static bool TryParseBucket(string raw, BucketGranularity granularity, out DateTime bucket)
    {
        var format = granularity switch
        {
            BucketGranularity.Minute => "yyyy-MM-dd HH:mm",
            BucketGranularity.Day => "yyyy-MM-dd",
            _ => "yyyy-MM-dd HH:00",
        };
        // AssumeUniversal together with AdjustToUniversal gives a DateTime of Utc kind whose clock
        // value equals the written key.
        return DateTime.TryParseExact(raw, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out bucket);
    }

    /// <summary>
    /// Looks the table up by name in sqlite_master; a missing row gives a null scalar and therefore
    /// false.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;";
        cmd.Parameters.AddWithValue("@name", table);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result is not null;
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it through await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(string connectionString, CancellationToken ct)
    {
        var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync(ct);
        try
        {
            await using var pragma = conn.CreateCommand();
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            await pragma.ExecuteNonQueryAsync(ct);
        }
        catch (SqliteException ex)
        {
            _logger.LogDebug(ex, "Could not set busy_timeout on the analytics read connection");
        }
        return conn;
    }

    /// <summary>
    /// A set of allowed interface ids, where a null set means every interface is allowed. Matching
    /// ignores case, consistent with the dictionaries above.
    /// </summary>
    private sealed class InterfaceScope
    {
        private readonly HashSet<string>? _allowed;

        public InterfaceScope(IEnumerable<string>? allowed)
        {
            _allowed = allowed is null ? null : new HashSet<string>(allowed, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With a non-null set, an id outside it is excluded; this includes the empty id used for
        /// global alerts.
        /// </summary>
        public bool Includes(string interfaceId) => _allowed is null || _allowed.Contains(interfaceId);
    }
}
