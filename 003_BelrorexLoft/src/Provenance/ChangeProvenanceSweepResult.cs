namespace Belrorex.Loft.Provenance;

/// <summary>Outcome of one change sweep.</summary>
public sealed record ChangeProvenanceSweepResult(
    int ObservationsRead, int BaselinesRecorded, int ChangesRecorded,
    IReadOnlyList<string> SourcesFailed, ChangeMarkerCensus Census)
{
    /// <summary>Recorded changes returned to the caller.</summary>
    public IReadOnlyList<ChangeMarker> Changes { get; init; } = Array.Empty<ChangeMarker>();

    /// <summary>True when every active source was inspected without sampling.</summary>
    public bool CoverageComplete { get; init; }
}
