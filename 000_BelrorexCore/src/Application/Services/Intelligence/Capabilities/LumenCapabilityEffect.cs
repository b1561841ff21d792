namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>What running a capability changes.</summary>
public enum LumenCapabilityEffect
{
    ReadOnly,
    LocalWrite,
    ExternalWrite,
    ProviderMetered
}
