namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// One range in an evidence body flagged as highlight-worthy by a finding rule.
/// </summary>
public record AlertEvidenceHighlight
{
    /// <summary>Dotted path of the matched field; see <see cref="AlertEvidenceRecord.Findings"/>.</summary>
    public required string Path { get; init; }

    /// <summary>Rule-defined label rendered as a tooltip on the highlight.</summary>
    public required string Label { get; init; }

    /// <summary>Zero-based character offset in the evidence body where the range starts.</summary>
    public required int Start { get; init; }

    /// <summary>Character length of the range; matches <see cref="Value"/> length.</summary>
    public required int Length { get; init; }

    /// <summary>Matched text as stored in the body.</summary>
    public required string Value { get; init; }
}
