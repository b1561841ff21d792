namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>Whether a capability can be reached in this deployment.</summary>
public enum LumenCapabilityAvailability
{
    Reachable,
    Unavailable
}
