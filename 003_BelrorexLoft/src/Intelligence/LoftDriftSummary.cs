namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Loft-flavoured snapshot of field-drift state for one
/// "scope" (global aggregate or per-project). Mirrors the WAL-side
/// <c>Loft.Wal.Api.Intelligence.FieldDriftSummary</c> contract
/// without the WAL dependency — the API layer maps between them when
/// serialising HTTP responses.
/// </summary>
public sealed record LoftDriftSummary
{
    /// <summary>
    /// Scope key the summary was computed for. <c>"global"</c> aggregates
    /// across every tracked project; a per-project key (the project's
    /// <c>Ulid</c>) is a per-assigned-repository view.
    /// </summary>
    public required string Scope { get; init; }

    /// <summary>
    /// True when any drift baseline exists for this scope (one or more
    /// severities, possibly an empty baseline). False means "no drift
    /// baseline has been constructed for this assigned repository yet" — distinguishable
    /// from a healthy-but-empty drift baseline.
    /// </summary>
    public required bool BaselineAvailable { get; init; }

    /// <summary>True when the loaded baseline matches the running schema version.</summary>
    public required bool BaselineValid { get; init; }

    /// <summary>Current drifts that diverge from the scope's baseline.</summary>
    public required IReadOnlyList<LoftBaselineDrift> Drifts { get; init; }
}
