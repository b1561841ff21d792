namespace Belrorex.Loft.Enterprise;

/// <summary>
/// An audit trail entry recording an admin action performed in the Loft enterprise admin plane.
/// </summary>
public record AuditLogEntry
{
    /// <summary>
    /// Primary key.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Organization scope for this audit entry.
    /// </summary>
    public Guid OrgId { get; init; }

    /// <summary>
    /// The user who performed the action.
    /// </summary>
    public Guid UserId { get; init; }

    /// <summary>
    /// Human-readable display name of the actor.
    /// </summary>
    public string? ActorDisplayName { get; init; }

    /// <summary>
    /// The action performed (e.g. "role.assigned", "interface.paused", "workspace.created").
    /// </summary>
    public required string Action { get; init; }

    /// <summary>
    /// Category of administrative action.
    /// </summary>
    public string? ActionType { get; init; }

    /// <summary>
    /// Type of entity the action targeted.
    /// </summary>
    public string? ResourceType { get; init; }

    /// <summary>
    /// Unique identifier of the entity the action targeted.
    /// </summary>
    public string? ResourceId { get; init; }

    /// <summary>
    /// Human-readable name of the target entity.
    /// </summary>
    public string? TargetDescription { get; init; }

    /// <summary>
    /// JSON snapshot of the resource state before the action.
    /// </summary>
    public string? BeforeState { get; init; }

    /// <summary>
    /// JSON snapshot of the resource state after the action.
    /// </summary>
    public string? AfterState { get; init; }

    /// <summary>
    /// Structured details of the action, stored as JSON.
    /// </summary>
    public Dictionary<string, object>? Details { get; init; }

    /// <summary>
    /// IP address of the client that triggered the action.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// User-Agent string of the client that triggered the action.
    /// </summary>
    public string? UserAgent { get; init; }

    /// <summary>
    /// Severity of the audit entry.
    /// </summary>
    public string Severity { get; init; } = "info";

    /// <summary>
    /// Timestamp when the action occurred.
    /// </summary>
    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// Query parameters for filtering audit log entries.
/// </summary>
public record AuditLogQuery
{
    /// <summary>
    /// Filters left null are not applied; set ones combine to narrow the result.
    /// </summary>
    public Guid? OrgId { get; init; }
    public Guid? UserId { get; init; }
    public string? Action { get; init; }
    public string? ResourceType { get; init; }
    public string? TargetId { get; init; }
    public string? Severity { get; init; }
    /// <summary>
    /// From and To bound the entry CreatedAt.
    /// </summary>
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    /// <summary>
    /// Page size, 200 unless the caller sets it.
    /// </summary>
    public int Limit { get; init; } = 200;
    /// <summary>
    /// Entries to skip before the page starts; use with Limit to page through results.
    /// </summary>
    public int Offset { get; init; } = 0;
}
