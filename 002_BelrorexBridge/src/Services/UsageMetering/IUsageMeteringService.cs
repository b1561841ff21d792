namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Daily usage aggregate returned by reads.
/// </summary>
public record UsageDailyAggregate(
    string Date,
    string EventType,
    long TotalCount,
    string MetadataSummary,
    string? DeviceId = null);

/// <summary>
/// Materialized usage summary for a period, grouped by event type.
/// </summary>
public record UsageSummary(
    Dictionary<string, long> CountsByType,
    DateTime PeriodStart,
    DateTime PeriodEnd);

/// <summary>
/// Keyed append outcome: <see cref="AlreadyRecorded"/> means this key already claimed a marker —
/// callers report success without incrementing again.
/// </summary>
public enum UsageIdempotentRecordOutcome
{
    Recorded,
    AlreadyRecorded,
    /// <summary>The write was refused (blank key) or failed; nothing was recorded.</summary>
    Failed,
}

/// <summary>
/// Service interface for usage metering: record events, get daily aggregates,
/// return current-period summary, check cap status.
/// </summary>
public interface IUsageMeteringService
{
    /// <summary>
    /// Takes no idempotency key; use RecordEventOnceAsync where a retried write must not count
    /// twice.
    /// </summary>
    Task RecordEventAsync(string eventType, int count = 1, string? metadata = null);

    /// <summary>
    /// Idempotent event write. This default implementation makes no dedupe guarantee —
    /// it records the event and reports <see cref="UsageIdempotentRecordOutcome.Recorded"/>.
    /// </summary>
    async Task<UsageIdempotentRecordOutcome> RecordEventOnceAsync(
        string idempotencyKey,
        string eventType,
        int count = 1,
        string? metadata = null)
    {
        // idempotencyKey is ignored here, so a retry with the same key adds count again; only an
        // override can dedupe.
        await RecordEventAsync(eventType, count, metadata);
        // Always Recorded on this path, even for a repeated key, so callers cannot detect
        // duplicates through it.
        return UsageIdempotentRecordOutcome.Recorded;
    }

    /// <summary>
    /// Per-event-type totals since a given date.
    /// </summary>
    Task<IReadOnlyList<UsageDailyAggregate>> GetAggregatesAsync(DateTime since);

    /// <summary>
    /// Current-period usage for this device/account, grouped by event type.
    /// </summary>
    Task<UsageSummary> GetCurrentPeriodSummaryAsync();

    /// <summary>
    /// Returns the cap status for the given event type and daily cap.
    /// </summary>
    Task<CapStatus> GetCapStatusAsync(string eventType, int dailyCap);
}
