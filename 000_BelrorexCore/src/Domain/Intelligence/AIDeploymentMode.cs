namespace Belrorex.Core.Domain.Intelligence;

/// <summary>How AI is deployed: live content stays on the device, or may go to providers up to the egress ceiling.</summary>
public enum AIDeploymentMode
{
    /// <summary>Providers up to the configured egress ceiling may receive content.</summary>
    Hybrid = 0,

    /// <summary>Live content only goes to on-device providers; synthetic content may leave.</summary>
    OnDevice = 1
}
