using Belrorex.Core;
using Belrorex.Loft.Commissioning.Reachability;

namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Imports and manages LOFT commission artifacts as passive monitoring evidence.
/// </summary>
public interface ILoftCommissionService
{
    /// <summary>
    /// asOfUtc is supplied by the caller and never read from the clock, so transitions that depend
    /// on expiry can be reproduced.
    /// </summary>
    Result<LoftCommission> Import(string artifactJson, LoftCommissionImportRequest request, DateTimeOffset asOfUtc);
    /// <summary>
    /// Only commissions already in the store are listed; no endpoint is contacted.
    /// </summary>
    Result<IReadOnlyList<LoftCommission>> List();
    Result<LoftCommission> Get(string commissionId);
    /// <summary>
    /// Reports which assertions are authorized as of the given instant.
    /// </summary>
    Result<LoftCommissionInventory> Inventory(string commissionId, DateTimeOffset asOfUtc);
    /// <summary>
    /// A paused commission can be resumed; a revoked one cannot.
    /// </summary>
    Result<LoftCommission> Pause(string commissionId, string? reason, DateTimeOffset asOfUtc);
    Result<LoftCommission> Resume(string commissionId, DateTimeOffset asOfUtc);
    /// <summary>
    /// Revocation is terminal, and the optional reason is kept with the record.
    /// </summary>
    Result<LoftCommission> Revoke(string commissionId, string? reason, DateTimeOffset asOfUtc);
    Result<LoftCommission> Assign(string commissionId, string? owner, string? contact, string? escalationContact, DateTimeOffset asOfUtc);
    /// <summary>
    /// Moves every commission whose expiry has passed by asOfUtc to Expired and returns those it
    /// changed.
    /// </summary>
    Result<IReadOnlyList<LoftCommission>> SweepExpired(DateTimeOffset asOfUtc);

    /// <summary>
    /// Declares a reachability dependency on an active commission. The
    /// dependency target is resolved here, reachability is bounded to active
    /// commissions, and guidance never carries a target or cleartext
    /// identifier. An unknown or inactive commission is refused.
    /// </summary>
    Result<LoftCommission> DeclareDependency(string commissionId, LoftDependency dependency);

    /// <summary>
    /// Removes a declared dependency. The commission stays usable; the caller
    /// is told the sending system must be checked elsewhere.
    /// </summary>
    Result<LoftCommission> ForgetDependency(string commissionId, string dependencyId);
}
