using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>All capabilities every product contributes.</summary>
public interface ILumenCapabilityCatalog
{
    /// <summary>Every capability, in contributor order.</summary>
    IReadOnlyList<LumenCapabilityDescriptor> GetCapabilities();

    /// <summary>The capabilities as a versioned manifest.</summary>
    LumenCapabilityManifest GetManifest();
}
