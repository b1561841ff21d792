/*
 * Records per-tool call and describe events into the tool_usage_events table and derives three
 * per-tool metrics from it over a time window. RecordToolEventAsync checks consent, normalizes and
 * validates the event, then inserts one row stamped with UTC time and the device id. The reach,
 * conversion and first-call queries each open their own connection from the shared UsageMeteringDb
 * and filter by an ISO-8601 UTC lower bound. Each turns counts into ratios that fall back to 0
 * when the denominator is 0. GetPlacementReviewAsync runs all three in sequence and bundles them
 * with the window bounds and a session total.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Services.UsageMetering;

public sealed class ToolUsageCounters : IToolUsageCounters
{
    private readonly UsageMeteringDb _db;
    private readonly IDeviceIdentityProvider _device;
    private readonly IToolUsageConsentGate _consent;
    private readonly ILogger<ToolUsageCounters> _logger;

    public ToolUsageCounters(
        UsageMeteringDb db,
        IDeviceIdentityProvider device,
        IToolUsageConsentGate consent,
        ILogger<ToolUsageCounters> logger)
    {
        _db = db;
        _device = device;
        _consent = consent;
        _logger = logger;
    }

    public async Task RecordToolEventAsync(ToolUsageEvent evt)
    {
        // Consent is checked before anything else, so without it no validation, device lookup or
        // database access happens; this call sits outside the try block, so its exceptions reach
        // the caller.
        if (!await _consent.IsEnabledAsync())
            return;

        // Clamp trims and truncates, so a null name becomes empty and is rejected below; for
        // example "  search " becomes "search".
        var toolName = Clamp(evt.ToolName, ToolUsageVocab.MaxToolNameLength);
        var sessionId = Clamp(evt.SessionId, ToolUsageVocab.MaxSessionIdLength);

        // Kind and outcome must belong to the fixed vocabularies, which keeps the table limited to
        // enumerated values.
        if (string.IsNullOrEmpty(toolName) ||
            string.IsNullOrEmpty(sessionId) ||
            !ToolUsageVocab.Kinds.Contains(evt.Kind) ||
            !ToolUsageVocab.Outcomes.Contains(evt.Outcome))
        {
            _logger.LogDebug("Dropped malformed tool usage event for {ToolName}", toolName);
            return;
        }

        // Storage failures, including the device-id lookup, are logged and swallowed, so a
        // metering problem does not propagate to the caller.
        try
        {
            var deviceId = await _device.GetDeviceIdAsync();
            await using var connection = await _db.OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT INTO tool_usage_events (timestamp, session_id, tool_name, kind, outcome, device_id)
                VALUES (@timestamp, @sessionId, @toolName, @kind, @outcome, @deviceId)
                """;
            // The round-trip "O" format of a UTC time is fixed-width, so the text comparisons
            // against @since in the queries order by time.
            cmd.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@sessionId", sessionId);
            cmd.Parameters.AddWithValue("@toolName", toolName);
            cmd.Parameters.AddWithValue("@kind", evt.Kind);
            cmd.Parameters.AddWithValue("@outcome", evt.Outcome);
            cmd.Parameters.AddWithValue("@deviceId", deviceId);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record tool usage event for {ToolName}", toolName);
        }
    }

    /// <summary>
    /// Reach is the share of sessions with any call in the window that called this tool; for
    /// example, 3 of 4 calling sessions gives 0.75. Rows are ordered by session count descending,
    /// with ties broken by name.
    /// </summary>
    public async Task<IReadOnlyList<ToolReach>> GetToolReachAsync(DateTime since)
    {
        // Converting to UTC first matters because stored timestamps are UTC strings; a local-time
        // bound would compare against the wrong instant.
        var sinceUtc = since.ToUniversalTime().ToString("O");
        await using var connection = await _db.OpenConnectionAsync();

        // The denominator uses the same connection and filter as the grouped query, so each tool's
        // count is at most this total.
        var totalSessions = await CountSessionsAsync(connection, sinceUtc);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT tool_name, COUNT(DISTINCT session_id) AS sessions_calling
            FROM tool_usage_events
            WHERE kind = 'call' AND timestamp >= @since
            GROUP BY tool_name
            ORDER BY sessions_calling DESC, tool_name
            """;
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var results = new List<ToolReach>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var toolName = reader.GetString(0);
            var sessionsCalling = reader.GetInt64(1);
            var reachRatio = totalSessions == 0 ? 0d : (double)sessionsCalling / totalSessions;
            results.Add(new ToolReach(toolName, sessionsCalling, totalSessions, reachRatio));
        }

        return results;
    }

    /// <summary>
    /// For each tool, counts the sessions that described it in the window and how many of those
    /// called it at or after their first describe; a call only before the describe does not count.
    /// For example, describe at 10:00 then call at 10:05 converts, while a lone call at 09:55 does
    /// not.
    /// </summary>
    public async Task<IReadOnlyList<DescribeToCallConversion>> GetDescribeToCallConversionAsync(DateTime since)
    {
        var sinceUtc = since.ToUniversalTime().ToString("O");
        await using var connection = await _db.OpenConnectionAsync();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT d.tool_name,
                   COUNT(*) AS described_sessions,
                   SUM(CASE WHEN EXISTS (
                         SELECT 1 FROM tool_usage_events c
                         WHERE c.kind = 'call'
                           AND c.session_id = d.session_id
                           AND c.tool_name = d.tool_name
                           AND c.timestamp >= d.first_describe
                       ) THEN 1 ELSE 0 END) AS converted_sessions
            FROM (
                SELECT session_id, tool_name, MIN(timestamp) AS first_describe
                FROM tool_usage_events
                WHERE kind = 'describe' AND timestamp >= @since
                GROUP BY session_id, tool_name
            ) d
            GROUP BY d.tool_name
            ORDER BY described_sessions DESC, d.tool_name
            """;
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var results = new List<DescribeToCallConversion>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var toolName = reader.GetString(0);
            var described = reader.GetInt64(1);
            // A NULL sum is read as 0 converted sessions.
            var converted = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
            var rate = described == 0 ? 0d : (double)converted / described;
            results.Add(new DescribeToCallConversion(toolName, described, converted, rate));
        }

        return results;
    }

    /// <summary>
    /// For each session and tool only the earliest call row by id is examined, and the rate is the
    /// share of those first calls whose outcome is 'arg_error'; this relies on AUTOINCREMENT ids
    /// rising with insertion order. For example, 2 arg errors among 8 first calls gives 0.25.
    /// </summary>
    public async Task<IReadOnlyList<FirstCallArgErrorRate>> GetFirstCallArgErrorRatesAsync(DateTime since)
    {
        var sinceUtc = since.ToUniversalTime().ToString("O");
        await using var connection = await _db.OpenConnectionAsync();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT te.tool_name,
                   COUNT(*) AS first_call_sessions,
                   SUM(CASE WHEN te.outcome = 'arg_error' THEN 1 ELSE 0 END) AS arg_error_first_calls
            FROM tool_usage_events te
            JOIN (
                SELECT session_id, tool_name, MIN(id) AS first_id
                FROM tool_usage_events
                WHERE kind = 'call' AND timestamp >= @since
                GROUP BY session_id, tool_name
            ) f ON f.first_id = te.id
            GROUP BY te.tool_name
            ORDER BY first_call_sessions DESC, te.tool_name
            """;
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var results = new List<FirstCallArgErrorRate>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var toolName = reader.GetString(0);
            var firstCalls = reader.GetInt64(1);
            var argErrors = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
            var rate = firstCalls == 0 ? 0d : (double)argErrors / firstCalls;
            results.Add(new FirstCallArgErrorRate(toolName, firstCalls, argErrors, rate));
        }

        return results;
    }

    public async Task<ToolPlacementReview> GetPlacementReviewAsync(DateTime since)
    {
        // The three queries run one after another on separate connections, so rows inserted in
        // between can make their totals differ slightly.
        var reach = await GetToolReachAsync(since);
        var conversion = await GetDescribeToCallConversionAsync(since);
        var argErrors = await GetFirstCallArgErrorRatesAsync(since);
        // Reuses the reach query's total when it returned rows, otherwise counts sessions
        // directly.
        var totalSessions = reach.Count > 0 ? reach[0].TotalSessions : await TotalSessionsAsync(since);

        return new ToolPlacementReview(
            since.ToUniversalTime(),
            DateTime.UtcNow,
            totalSessions,
            reach,
            conversion,
            argErrors);
    }

    private async Task<long> TotalSessionsAsync(DateTime since)
    {
        var sinceUtc = since.ToUniversalTime().ToString("O");
        await using var connection = await _db.OpenConnectionAsync();
        return await CountSessionsAsync(connection, sinceUtc);
    }

    /// <summary>
    /// Counts distinct sessions with at least one call at or after the bound; sessions with only
    /// describe events are excluded.
    /// </summary>
    private static async Task<long> CountSessionsAsync(SqliteConnection connection, string sinceUtc)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(DISTINCT session_id)
            FROM tool_usage_events
            WHERE kind = 'call' AND timestamp >= @since
            """;
        cmd.Parameters.AddWithValue("@since", sinceUtc);
        var result = await cmd.ExecuteScalarAsync();
        // COUNT always yields exactly one row, so the scalar is a number here.
        return Convert.ToInt64(result);
    }

    private static string Clamp(string value, int max)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Truncation counts UTF-16 code units and happens after trimming.
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
