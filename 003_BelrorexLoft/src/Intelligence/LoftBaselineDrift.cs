namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Baseline-vs-current deviation for one interface field — the "is this
/// different vs. normal" analytics view.
///
/// Pure value record carrying the wire shape and the triage
/// vocabulary the UI can render against.
/// </summary>
public sealed record LoftBaselineDrift
{
    public required string InterfaceId { get; init; }
    public required string DeviationType { get; init; }
    public required string FieldPath { get; init; }
    /// <summary>
    /// Not required and nullable, so either side of a change may be absent; System.Text.Json
    /// rejects a body missing any required field.
    /// </summary>
    public string? ChangedFrom { get; init; }
    public string? ChangedTo { get; init; }
    public required int AffectedTraffic { get; init; }
    public required string Criticality { get; init; }
    public required DateTime FirstSeenAt { get; init; }
    public required DateTime LastSeenAt { get; init; }
}
