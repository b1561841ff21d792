namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The bulk-job source registered when nothing is plugged in: no commission declares a bulk
/// export job through it, so the bulk-job family has nothing to poll and grades its assertions
/// not observable rather than inventing a job.
/// </summary>
public sealed class EmptyBulkJobStatusSource : IBulkJobStatusSource
{
    /// <inheritdoc />
    public Task<IReadOnlyList<BulkJobStatus>> GetJobsAsync(string commissionId, CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<BulkJobStatus>>(Array.Empty<BulkJobStatus>());
    }
}
