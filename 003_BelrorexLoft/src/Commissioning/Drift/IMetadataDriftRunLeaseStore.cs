using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Takes an exclusive non-blocking lease on one commission's drift run. The
/// lease guards the whole read-modify-write of a sweep: reading the failure
/// ledger, comparing the observation to its baseline, advancing the throttle,
/// and saving the run. A second concurrent run for the same commission must be
/// refused with a typed retryable result rather than queued or interleaved,
/// whether the two runs come from evaluation or a manual one, and whether they
/// are in this process or another. Disposing the returned handle releases the
/// lease; dropping it through process exit must also release it, because a
/// lease that survives a crashed runner would strand the commission until an
/// operator notices.
/// </summary>
public interface IMetadataDriftRunLeaseStore
{
    /// <summary>
    /// A failure here means another run holds the lease and should be retried later, not treated as
    /// a fault.
    /// </summary>
    Result<System.IDisposable> AcquireRunLease(string commissionId);
}
