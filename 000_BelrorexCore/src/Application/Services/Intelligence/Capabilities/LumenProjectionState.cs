namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>Whether a capability is offered on a surface.</summary>
public enum LumenProjectionState
{
    Available,
    Unavailable
}
