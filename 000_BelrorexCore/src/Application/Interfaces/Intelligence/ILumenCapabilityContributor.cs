using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>A product's declaration of the capabilities it offers the agent.</summary>
public interface ILumenCapabilityContributor
{
    IReadOnlyList<LumenCapabilityDescriptor> GetCapabilities();
}
