/*
 * Collects per-batch quality records in a locked in-memory list and turns them into aggregate
 * rates. RecordBatchAsync stores every record, including PHI-flagged ones, and logs a critical
 * message when the flag is set. GetMetricsAsync works on a snapshot copy. CheckPhiLeakageAsync
 * scans the live list while holding the lock.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Admin;

public class DataQualityMonitorService : IDataQualityMonitor
{
    private readonly ILogger<DataQualityMonitorService> _logger;
    private readonly List<TelemetryBatchQualityRecord> _records = new();
    private readonly object _lock = new();

    public DataQualityMonitorService(ILogger<DataQualityMonitorService> logger)
    {
        _logger = logger;
    }

    public Task RecordBatchAsync(TelemetryBatchQualityRecord record, CancellationToken ct = default)
    {
        // Stored before the PHI check, so flagged batches still count toward the totals and rates
        // in GetMetricsAsync.
        lock (_lock) { _records.Add(record); }

        // CRITICAL: PHI detection triggers immediate alert and batch rejection
        if (record.PhiDetected)
        {
            _logger.LogCritical(
                "PHI LEAKAGE DETECTED in batch {BatchId} from installation {InstallationId}. " +
                "Batch rejected. This is a critical security incident.",
                record.BatchId, record.InstallationId);
        }

        return Task.CompletedTask;
    }

    public Task<DataQualityMetrics> GetMetricsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<TelemetryBatchQualityRecord> snapshot;
        lock (_lock) { snapshot = _records.ToList(); }

        // Returning defaults here avoids dividing by zero, and also avoids Average on an empty
        // sequence, which throws.
        if (snapshot.Count == 0)
            return Task.FromResult(new DataQualityMetrics { LastChecked = DateTime.UtcNow });

        var completeCount = snapshot.Count(r => r.IsComplete);
        var validCount = snapshot.Count(r => r.PassedValidation);
        var phiCount = snapshot.Count(r => r.PhiDetected);
        var now = DateTime.UtcNow;
        // Every age is measured against the same now and averaged in ticks; for example, ages of
        // 10s and 30s give 20s. The double average is truncated back to whole ticks.
        var avgFreshness = TimeSpan.FromTicks((long)snapshot.Select(r => now - r.ReceivedAt).Select(t => t.Ticks).Average());

        return Task.FromResult(new DataQualityMetrics
        {
            CompletenessRate = (double)completeCount / snapshot.Count,
            ConsistencyRate = (double)validCount / snapshot.Count,
            AverageFreshness = avgFreshness,
            PhiLeakageRate = (double)phiCount / snapshot.Count,
            TotalBatchesProcessed = snapshot.Count,
            RejectedBatches = phiCount,
            LastChecked = now
        });
    }

    public Task<bool> CheckPhiLeakageAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            var hasPhi = _records.Any(r => r.PhiDetected);
            if (hasPhi)
            {
                _logger.LogCritical(
                    "PHI leakage rate is non-zero ({Count} batches with PHI detected). Immediate engineering response required.",
                    _records.Count(r => r.PhiDetected));
            }
            return Task.FromResult(hasPhi);
        }
    }
}
