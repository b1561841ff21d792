namespace Belrorex.Loft.Deployment;

/// <summary>
/// One decision, stated: which pane, which state, and <em>why</em> the operator could or could not
/// see it.
/// </summary>
public sealed record PaneSurfaceDecision(
    string PaneId,
    PaneVisibility Visibility,
    string Explanation)
{
    /// <summary>True when the pane was rendered for the operator.</summary>
    public bool IsRendered => Visibility == PaneVisibility.Rendered;
}
