using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Provides an immutable, append-only audit trail of all healing actions.
/// </summary>
public interface IHealingAuditService
{
    /// <summary>
    /// Logs a healing action to the audit trail.
    /// </summary>
    Task LogAsync(
        string ruleId,
        string interfaceId,
        string action,
        string? actor = null,
        string? reason = null,
        string? detailsJson = null,
        CancellationToken ct = default);

    /// <summary>
    /// Queries the audit trail with optional filters.
    /// </summary>
    Task<IReadOnlyList<HealingAuditRecord>> QueryAsync(
        HealingAuditQuery query,
        CancellationToken ct = default);
}
