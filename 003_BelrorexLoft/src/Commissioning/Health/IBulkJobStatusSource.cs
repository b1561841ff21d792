namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Polls a commission's LIVE Bulk Data export jobs against their own status
/// endpoints. Jobs are enumerated from the commission, not from Belrorex: evidence
/// without a bulk-export requirement has no declared job and this source never
/// fabricates one. A job the endpoint refuses to serve is a warned coverage limit,
/// not an export that failed — no file was ever requested.
/// </summary>
public interface IBulkJobStatusSource
{
    /// <summary>
    /// Returns only jobs the commission declares; an empty list is valid and means no bulk-export
    /// requirement, not a failure.
    /// </summary>
    Task<IReadOnlyList<BulkJobStatus>> GetJobsAsync(string commissionId, CancellationToken ct = default);
}
