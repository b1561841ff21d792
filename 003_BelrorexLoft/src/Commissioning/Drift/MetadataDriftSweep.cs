namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// What one scheduled metadata-drift sweep decided.
/// </summary>
public sealed record MetadataDriftSweep
{
    /// <summary>
    /// Each alert also carries its own CommissionId, so an alert read apart from its sweep still
    /// names the commission.
    /// </summary>
    public required string CommissionId { get; init; }

    /// <summary>
    /// Sweep time, apart from each alert's DetectedAtUtc. With Alerts and Limits both empty, this
    /// is the record that the sweep ran.
    /// </summary>
    public required DateTimeOffset EvaluatedAtUtc { get; init; }

    /// <summary>Contradictions this sweep proved; empty when nothing new appeared.</summary>
    public IReadOnlyList<MetadataDriftAlert> Alerts { get; init; } = Array.Empty<MetadataDriftAlert>();

    /// <summary>Source outages that kept a comparison from running at all.</summary>
    public IReadOnlyList<MetadataDriftLimit> Limits { get; init; } = Array.Empty<MetadataDriftLimit>();

    /// <summary>The fleet comparison this sweep read; null when it ran cold.</summary>
    public EndpointMetadataObservation Observation { get; init; }

    /// <summary>True when this sweep established a commissioning baseline.</summary>
    public bool BaselineEstablished { get; init; }

    /// <summary>True when this sweep advanced the baseline to a newer capture.</summary>
    public bool BaselineAdvanced { get; init; }
}
