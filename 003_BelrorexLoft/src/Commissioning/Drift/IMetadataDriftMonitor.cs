namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Detects drift for exactly one metadata family. A monitor compares observed
/// metadata for surfaces it actually observed against the commission's
/// expectation and reports a finding per change. It never rewrites a
/// commission, never assigns business impact, and never opens additional
/// checks: a changed value is an alert condition, never authority.
/// </summary>
public interface IMetadataDriftMonitor
{
    /// <summary>The closed family this monitor owns.</summary>
    string Family { get; }

    /// <summary>
    /// The commissioned assertion kinds this family covers, so a commission that
    /// commissioned none of them is declared not commissioned for this family
    /// and is refused rather than swept.
    /// </summary>
    IReadOnlyList<string> CoveredAssertionKinds { get; }

    /// <summary>
    /// Whether this family's surface was observed at all, so a family silently
    /// skipped by evaluation is distinguishable from one that observed its
    /// surface and found nothing.
    /// </summary>
    bool ObservesSurface(EndpointMetadataObservation observation);

    /// <summary>
    /// Compares observed metadata against the baseline. Surfaces neither side
    /// observes produce no finding: absence is not evidence of change.
    /// </summary>
    IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context);
}
