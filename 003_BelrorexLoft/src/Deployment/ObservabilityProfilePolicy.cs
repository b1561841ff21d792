namespace Belrorex.Loft.Deployment;

/// <summary>
/// Infrastructure panes are <see cref="PaneClass.Infrastructure"/>; healthcare panes
/// are <see cref="PaneClass.Healthcare"/> and switch to
/// <see cref="PaneVisibility.ForwardedElsewhere"/> under
/// <see cref="ObservabilityProfile.Forwarded"/>.
/// </summary>
public enum PaneClass
{
    /// <summary>Cost, trace, capacity, system-health, storage.</summary>
    Infrastructure = 0,

    /// <summary>Interface, message, alert, refusal, and other healthcare panes — rendered locally only under <see cref="ObservabilityProfile.Rendered"/>.</summary>
    Healthcare = 1,
}

/// <summary>Where a pane is surfaced under the current profile.</summary>
public enum PaneVisibility
{
    /// <summary>
    /// Unknown covers a pane id the policy does not recognise.
    /// </summary>
    Rendered = 0,
    ForwardedElsewhere = 1,
    Unknown = 2,
}

/// <summary>Decides how each pane is surfaced under the current profile.</summary>
public interface IObservabilitySurfacePolicy
{
    /// <summary>
    /// Read from the profile store rather than chosen here.
    /// </summary>
    ObservabilityProfile Profile { get; }

    bool ForwardsInfrastructure { get; }

    /// <summary>
    /// Unrecognised pane ids get Unknown visibility rather than an error.
    /// </summary>
    PaneSurfaceDecision Decide(string paneId);

    IReadOnlyList<PaneSurfaceDecision> DecideAll();
}
