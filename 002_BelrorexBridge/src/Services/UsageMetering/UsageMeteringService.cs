/*
 * Stores usage events in a local SQLite database and reads them back for daily cap checks and
 * reporting. RecordEventAsync adds one row per call. RecordEventOnceAsync adds a row only when the
 * insert does not hit a constraint conflict, and reports which of the two happened.
 * GetCapStatusAsync sums the raw events for the current device since UTC midnight.
 * GetAggregatesAsync and GetCurrentPeriodSummaryAsync read the separate usage_daily_aggregates
 * table, which this class never writes. Each method opens and disposes its own connection. The two
 * record methods log and swallow failures, and the read methods let exceptions reach the caller.
 */
using Microsoft.Data.Sqlite;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Records usage events and queries counters for cap enforcement.
/// All writes go to the local usage_events table in SQLite.
/// </summary>
public sealed class UsageMeteringService : IUsageMeteringService
{
    /// <summary>
    /// Fraction of the daily cap at which GetCapStatusAsync reports Warning. It is compared against
    /// the rounded-up product, so a cap of 7 gives 5.6 and warns from 6.
    /// </summary>
    private const double WarnThreshold = 0.8; // 80% of daily cap

    private readonly UsageMeteringDb _db;
    private readonly IDeviceIdentityProvider _device;
    private readonly ILogger<UsageMeteringService> _logger;

    public UsageMeteringService(
        UsageMeteringDb db,
        IDeviceIdentityProvider device,
        ILogger<UsageMeteringService> logger)
    {
        _db = db;
        _device = device;
        _logger = logger;
    }

    /// <summary>
    /// No de-duplication happens here, so a retried call is counted twice. Any failure, including
    /// the device id lookup or opening the database, is logged and swallowed, and the caller never
    /// sees it.
    /// </summary>
    public async Task RecordEventAsync(string eventType, int count = 1, string? metadata = null)
    {
        try
        {
            var deviceId = await _device.GetDeviceIdAsync();
            await using var connection = await _db.OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT INTO usage_events (timestamp, event_type, count, metadata, device_id)
                VALUES (@timestamp, @eventType, @count, @metadata, @deviceId)
                """;
            // Timestamps are stored as fixed-width round-trip UTC text. GetCapStatusAsync compares
            // them as strings against midnight in the same format, and that text order matches
            // time order.
            cmd.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@eventType", eventType);
            cmd.Parameters.AddWithValue("@count", count);
            // A null metadata becomes SQL NULL in the column.
            cmd.Parameters.AddWithValue("@metadata", (object?)metadata ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@deviceId", deviceId);
            await cmd.ExecuteNonQueryAsync();

            _logger.LogDebug("Recorded usage event: {EventType} x{Count}", eventType, count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record usage event {EventType}", eventType);
        }
    }

    /// <summary>
    /// Returns Failed for a null or whitespace key without touching the database, and Failed for
    /// any caught exception. It returns Recorded when exactly one row is inserted and
    /// AlreadyRecorded when OR IGNORE drops the row. The key is trimmed before it is stored, so "
    /// abc " and "abc" are the same event.
    /// </summary>
    public async Task<UsageIdempotentRecordOutcome> RecordEventOnceAsync(
        string idempotencyKey,
        string eventType,
        int count = 1,
        string? metadata = null)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey))
        {
            return UsageIdempotentRecordOutcome.Failed;
        }

        try
        {
            var deviceId = await _device.GetDeviceIdAsync();
            await using var connection = await _db.OpenConnectionAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT OR IGNORE INTO usage_events
                    (timestamp, event_type, count, metadata, device_id, idempotency_key)
                VALUES
                    (@timestamp, @eventType, @count, @metadata, @deviceId, @idempotencyKey)
                """;
            cmd.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@eventType", eventType);
            cmd.Parameters.AddWithValue("@count", count);
            cmd.Parameters.AddWithValue("@metadata", (object?)metadata ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@deviceId", deviceId);
            cmd.Parameters.AddWithValue("@idempotencyKey", idempotencyKey.Trim());

            // OR IGNORE turns a constraint conflict into zero affected rows, which is reported as
            // AlreadyRecorded rather than as an error.
            var affected = await cmd.ExecuteNonQueryAsync();
            return affected == 1
                ? UsageIdempotentRecordOutcome.Recorded
                : UsageIdempotentRecordOutcome.AlreadyRecorded;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to record idempotent usage event {EventType}",
                eventType);
            return UsageIdempotentRecordOutcome.Failed;
        }
    }

    /// <summary>
    /// Reads usage_events directly, not the aggregates, and counts only this device's rows from
    /// today's UTC midnight onward. Exceptions propagate to the caller.
    /// </summary>
    public async Task<CapStatus> GetCapStatusAsync(string eventType, int dailyCap)
    {
        var deviceId = await _device.GetDeviceIdAsync();
        var now = DateTime.UtcNow;
        var dayStartUtc = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);

        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(SUM(count), 0)
            FROM usage_events
            WHERE event_type = @eventType
              AND device_id = @deviceId
              AND timestamp >= @dayStart
            """;
        cmd.Parameters.AddWithValue("@eventType", eventType);
        cmd.Parameters.AddWithValue("@deviceId", deviceId);
        cmd.Parameters.AddWithValue("@dayStart", dayStartUtc.ToString("O"));

        var result = await cmd.ExecuteScalarAsync();
        // COALESCE turns "no matching rows" into 0, so the conversion always gets a number.
        var currentCount = Convert.ToInt64(result);
        // Never negative: a cap of 10 with 12 used gives 0 remaining.
        var remaining = Math.Max(0, dailyCap - currentCount);
        // The window resets at the next UTC midnight.
        var resetsAt = dayStartUtc.AddDays(1);

        // Capped is checked first. With a cap of 10, a count of 10 or more is Capped, 8 or 9 is
        // Warning, and below 8 is Ok. A cap of 0 or less reports Capped even with no usage.
        var level = currentCount >= dailyCap
            ? CapLevel.Capped
            : currentCount >= Math.Ceiling(dailyCap * WarnThreshold)
                ? CapLevel.Warning
                : CapLevel.Ok;

        return new CapStatus(currentCount, dailyCap, remaining, resetsAt, level);
    }

    /// <summary>
    /// Dates are compared as yyyy-MM-dd text, so the time part of since is dropped and that whole
    /// day is included. Rows come back ordered by date, then by event type.
    /// </summary>
    public async Task<IReadOnlyList<UsageDailyAggregate>> GetAggregatesAsync(DateTime since)
    {
        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT date, event_type, total_count, metadata_summary, device_id
            FROM usage_daily_aggregates
            WHERE date >= @since
            ORDER BY date, event_type
            """;
        cmd.Parameters.AddWithValue("@since", since.ToString("yyyy-MM-dd"));

        var results = new List<UsageDailyAggregate>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Metadata summary and device id may be NULL in the table. The other three columns are
            // read as non-null.
            results.Add(new UsageDailyAggregate(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return results;
    }

    /// <summary>
    /// The period is the current UTC calendar month. It starts on the first of this month and runs
    /// up to, but not including, the first of next month.
    /// </summary>
    public async Task<UsageSummary> GetCurrentPeriodSummaryAsync()
    {
        var now = DateTime.UtcNow;
        var periodStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var periodEnd = periodStart.AddMonths(1);

        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT event_type, SUM(total_count) as total
            FROM usage_daily_aggregates
            WHERE date >= @start AND date < @end
            GROUP BY event_type
            """;
        cmd.Parameters.AddWithValue("@start", periodStart.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@end", periodEnd.ToString("yyyy-MM-dd"));

        var counts = new Dictionary<string, long>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // GROUP BY yields each event type once, so the indexer never overwrites. Event types
            // with no rows are left out of the dictionary rather than set to zero.
            counts[reader.GetString(0)] = reader.GetInt64(1);
        }

        return new UsageSummary(counts, periodStart, periodEnd);
    }
}
