namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>Where a capability can run: a hosted deployment, next to a local engine, or with a local model only.</summary>
public enum LumenTopology
{
    Hosted,
    LocalEngine,
    LocalModel
}
