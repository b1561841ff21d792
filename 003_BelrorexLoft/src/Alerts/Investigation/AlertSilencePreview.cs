/*
 * Immutable records that describe a silence's target on an alert (scope, interface, fingerprint
 * key, optional rule), how many active alerts it matched, and a sample of those alerts.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public record AlertSilencePreview
{
    public required Guid AlertId { get; init; }
    public required AlertSilenceScope Scope { get; init; }
    public required string InterfaceId { get; init; }
    public required string FingerprintKey { get; init; }
    /// <summary>
    /// Nullable and not required, unlike the other members.
    /// </summary>
    public string? RuleId { get; init; }
    public required int MatchedActiveAlerts { get; init; }
    public required IReadOnlyList<AlertSilencePreviewItem> Sample { get; init; }
}

/// <summary>
/// Summary of one matched alert in the sample list.
/// </summary>
public record AlertSilencePreviewItem
{
    public required Guid AlertId { get; init; }
    public required string Title { get; init; }
    public required string EffectiveSeverity { get; init; }
    public required int OccurrenceCount { get; init; }
}
