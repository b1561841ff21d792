using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Service for recording and querying audit trail entries in the enterprise admin plane.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Append an audit entry to the audit trail.
    /// </summary>
    Task LogAsync(AuditLogEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Query audit log entries with filtering and pagination.
    /// </summary>
    Task<Result<IReadOnlyList<AuditLogEntry>>> QueryAsync(AuditLogQuery query, CancellationToken ct = default);

    /// <summary>
    /// Export audit log as CSV or JSON for compliance.
    /// </summary>
    Task<Result<string>> ExportAsync(Guid orgId, string format, DateTime? from, DateTime? to, CancellationToken ct = default);
}
