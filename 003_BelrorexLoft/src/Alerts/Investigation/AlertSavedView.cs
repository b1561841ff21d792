using System;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Operator-authored saved-view definition bound to the shared backend case query shape.
/// </summary>
public record AlertSavedView
{
    public required Guid Id { get; init; }

    public required string WorkspaceId { get; init; }

    public required string Name { get; init; }

    public required AlertSavedViewVisibility Visibility { get; init; }

    public required string OwnerId { get; init; }

    public required AlertCaseQuery Query { get; init; }

    public required DateTime CreatedAt { get; init; }

    /// <summary>
    /// Init-only: an edit makes a copy via a with-expression, which keeps the old UpdatedAt unless
    /// the caller sets it.
    /// </summary>
    public required DateTime UpdatedAt { get; init; }
}
