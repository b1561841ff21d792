namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One change a drift monitor found between the baseline and the current observation of a
/// metadata family: what moved, whether it breaks the commissioned meaning, and both values.
/// </summary>
public sealed record MetadataDriftFinding
{
    /// <summary>The family whose monitor found it (see <see cref="MetadataDriftFamilies"/>).</summary>
    public required string Family { get; init; }

    /// <summary>The stable signal code, for example <c>LOFT_DRIFT_JWKS_URI_CHANGED</c>.</summary>
    public required string Signal { get; init; }

    /// <summary>Whether the change is breaking or benign.</summary>
    public required MetadataDriftClassification Classification { get; init; }

    /// <summary>One sentence saying what changed and what it means.</summary>
    public required string Summary { get; init; }

    /// <summary>What changed: an element, a resource type, a key or an endpoint id.</summary>
    public string? Subject { get; init; }

    /// <summary>The value at baseline.</summary>
    public string? PriorValue { get; init; }

    /// <summary>The value now.</summary>
    public string? CurrentValue { get; init; }
}
