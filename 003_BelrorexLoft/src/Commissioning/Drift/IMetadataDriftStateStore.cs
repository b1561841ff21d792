using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Drift sweeps walk operator-declared indexes at their capped cadence, so
/// a state store must hold thousands of commissions without any one of
/// them scanning another's baseline on every check. Reads are by commission
/// identity and never enumerate the collection.
///
/// <para>
/// Commission identity is exact. An implementation matches the identity
/// Loft validated and signed, byte for byte, and never folds case,
/// trims, or substitutes a canonical form: two identifiers that differ only
/// in case are two different commissions, and matching one against the
/// other would compare a baseline against evidence it never observed.
/// </para>
/// </summary>
public interface IMetadataDriftStateStore
{
    /// <summary>
    /// The commissioned baseline. A commission with no baseline has never been
    /// observed healthy, so its first successful observation establishes one
    /// and must never be reported as a change.
    /// </summary>
    Result<EndpointMetadataObservation> GetBaseline(string commissionId);

    /// <summary>
    /// Records the observation as the new baseline. Called only for an
    /// observation the caller judged healthy, so a breaking state is never
    /// laundered into the baseline it would otherwise be compared against.
    /// </summary>
    Result<EndpointMetadataObservation> SaveBaseline(EndpointMetadataObservation observation);

    /// <summary>
    /// The cross-run recurrence ledger, or a state with no previous run. A
    /// fresh host has no history rather than a corrupt ledger, so an absent
    /// state is reported as an empty state, never as an unreadable store that
    /// would force every sweep to treat the first finding as a recovery.
    /// </summary>
    Result<DriftThrottleState> GetThrottleState(string commissionId);

    /// <summary>
    /// Persists the recurrence ledger; it must be written before the lease is released so the next
    /// run sees it.
    /// </summary>
    Result<DriftThrottleState> SaveThrottleState(DriftThrottleState state);

    /// <summary>
    /// Clears the baseline so the next successful observation establishes one
    /// again, which is how an operator resumes comparison after declaring an
    /// observed change the new commissioned baseline. Idempotent: clearing a
    /// commission with no baseline succeeds and returns false.
    /// </summary>
    Result<bool> ClearBaseline(string commissionId);

    /// <summary>
    /// The most recent completed run, for the status API and for restart
    /// continuity. Absent for a commission that has never been swept.
    /// </summary>
    Result<MetadataDriftRunRecord> GetLastRun(string commissionId);

    /// <summary>
    /// Overwrites the previous last run; only the latest is kept for status and restart.
    /// </summary>
    Result<MetadataDriftRunRecord> SaveLastRun(MetadataDriftRunRecord record);
}
