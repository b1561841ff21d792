namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// One evidence body attached to an alert occurrence. Masked bodies have been scrubbed before
/// storage and carry <c>IsMasked = true</c>; operators read the masked version directly because
/// the raw body is not retained server-side.
/// </summary>
public record AlertEvidenceRecord
{
    /// <summary>Canonical occurrence the evidence was captured for.</summary>
    public required Guid OccurrenceId { get; init; }

    /// <summary>Format name as provided by the event-data payload (e.g. <c>json-lines</c>, <c>syslog</c>).</summary>
    public required string Format { get; init; }

    /// <summary>Data classification attached to the ingest request; enforces access control at the UI.</summary>
    public required AlertDataClassification DataClassification { get; init; }

    /// <summary>True when masking was applied before storage; false for bodies captured raw.</summary>
    public required bool IsMasked { get; init; }

    /// <summary>Evidence body as stored.</summary>
    public required string Content { get; init; }

    /// <summary>Findings extracted at ingest for highlight and supporting-evidence rendering.</summary>
    public required IReadOnlyList<AlertFindingRecord> Findings { get; init; }

    /// <summary>Display ranges in <see cref="Content"/> derived from findings; empty when nothing qualified.</summary>
    public IReadOnlyList<AlertEvidenceHighlight> Highlights { get; init; } = [];
}
