namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Filter parameters for the alert inbox. Null fields are no-ops.
/// </summary>
public record AlertCaseQuery
{
    /// <summary>Free-text filter.</summary>
    public string? Search { get; init; }

    /// <summary>Matched against the case status; defaults to <c>Open</c> and <c>Investigating</c>.</summary>
    public IReadOnlyList<AlertCaseStatus> Statuses { get; init; } =
    [
        AlertCaseStatus.Open,
        AlertCaseStatus.Investigating
    ];

    /// <summary>Severity filter.</summary>
    public string? Severity { get; init; }

    /// <summary>Filter by alert class; null matches all.</summary>
    public AlertCaseClass? AlertClass { get; init; }

    /// <summary>Filter by envelope <c>kind</c> discriminator.</summary>
    public string? AlertKind { get; init; }

    /// <summary>Filter by exact <c>interface_id</c> match.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Filter by <c>interface_id</c> prefix (leading part of the interface identity).</summary>
    public string? InterfaceIdPrefix { get; init; }

    /// <summary>Filter by owner tag.</summary>
    public string? OwnerId { get; init; }

    /// <summary>Filter by acknowledgement state.</summary>
    public bool? Acknowledged { get; init; }

    /// <summary>Lower bound on case <c>last_seen_at</c>.</summary>
    public DateTime? From { get; init; }

    /// <summary>Upper bound on case <c>last_seen_at</c>.</summary>
    public DateTime? To { get; init; }

    /// <summary>Keyset cursor: last <c>last_seen_at</c> from the previous page.</summary>
    public DateTime? CursorLastSeenAt { get; init; }

    /// <summary>Keyset cursor tie-breaker: last case <c>id</c> from the previous page.</summary>
    public Guid? CursorId { get; init; }

    /// <summary>Maximum rows to return.</summary>
    public int Limit { get; init; } = 50;
}
