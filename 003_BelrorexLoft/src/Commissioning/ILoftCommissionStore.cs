using Belrorex.Core;

namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Canonical commission records in the configured state directory. The directory
/// and permissions are host-controlled; callers supply only opaque identifiers.
/// </summary>
public interface ILoftCommissionStore
{
    Result<IReadOnlyList<LoftCommission>> List();
    Result<LoftCommission> Get(string commissionId);
    /// <summary>
    /// Tells whether a record is present without reading it, which an import uses to spot a
    /// duplicate.
    /// </summary>
    bool Exists(string commissionId);
    /// <summary>
    /// Writes without checking the stored copy; read-modify-write paths should use SaveIfUnchanged.
    /// </summary>
    Result<LoftCommission> Save(LoftCommission commission);

    /// <summary>
    /// Writes the record only when the stored record still equals
    /// <paramref name="expected"/>. A mismatch is a state change a caller must
    /// re-read rather than an I/O fault.
    /// </summary>
    Result<LoftCommission> SaveIfUnchanged(LoftCommission commission, LoftCommission expected);

    /// <summary>
    /// Takes an exclusive non-blocking lease on one commission, guarding the
    /// read-modify-write of its scheduling counters against an overlapping
    /// runner. Released by disposing the handle.
    /// </summary>
    Result<IDisposable> AcquireCheckLease(string commissionId);
}
