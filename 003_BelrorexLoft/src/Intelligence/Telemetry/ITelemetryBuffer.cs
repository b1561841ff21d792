using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Local SQLite staging for de-identified telemetry records.
/// </summary>
public interface ITelemetryBuffer
{
    /// <summary>Stages a batch of de-identified telemetry records.</summary>
    Task<int> StageBatchAsync(TelemetryBatch batch);

    /// <summary>Gets unsent records eligible for transmission.</summary>
    Task<IReadOnlyList<StagedTelemetryRecord>> GetUnsentAsync(int limit = 100);

    /// <summary>Marks records as sent after server acceptance.</summary>
    Task MarkSentAsync(IEnumerable<string> recordIds);

    /// <summary>Records a blocked or failed transmission attempt for a staged record.</summary>
    Task RecordFailureAsync(string recordId, string error);

    /// <summary>Purges records older than <paramref name="retentionDays"/>.</summary>
    Task<int> PurgeExpiredAsync(int retentionDays);

    /// <summary>
    /// Enforces the cross-consent-segment staged-record ceiling (sentinel cold-queue P0,
    /// 2026-07-12): oldest records beyond <paramref name="maxDepth"/> are dropped so unsent
    /// data never accumulates unboundedly across consent segments (opt-out then re-enable).
    /// </summary>
    Task<int> EnforceMaxDepthAsync(int maxDepth = 10000);

    /// <summary>Purges all pending telemetry records from the outbox. Used when consent is revoked.</summary>
    /// <returns>The number of records purged.</returns>
    Task<int> PurgeAllAsync();

    /// <summary>Gets the number of records not yet sent.</summary>
    Task<int> GetQueueDepthAsync();

    /// <summary>Ensures local schema exists before first stage.</summary>
    Task InitializeAsync();
}
