namespace Belrorex.Loft.Provenance;

/// <summary>
/// Ordered change evidence found adjacent to a standards observation.
/// The windows are deliberately bounded and ordered; callers should never
/// need to run unbounded change-history queries to correlate a finding.
/// </summary>
/// <param name="Covered">
/// True while coverage for both neighbourhoods covers the change interval
/// being displayed.
/// </param>
public sealed record ChangeEvidenceWindow(
    IReadOnlyList<ChangeMarker> InterfaceMarkers,
    IReadOnlyList<ChangeMarker> DeploymentMarkers,
    bool Covered);
