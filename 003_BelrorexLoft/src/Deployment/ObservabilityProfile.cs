namespace Belrorex.Loft.Deployment;

/// <summary>
/// The server-controlled observability profile for a hosted Belrorex Loft
/// service.
/// </summary>
public enum ObservabilityProfile
{
    /// <summary>Belrorex Loft renders these panes with healthcare meaning.</summary>
    Rendered = 0,

    /// <summary>These panes are still collected, but healthcare meaning is forwarded
    /// to the hosting managed service rather than rendered locally.</summary>
    Forwarded = 1,
}
