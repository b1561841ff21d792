using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>
/// The catalog of the capabilities every registered <see cref="ILumenCapabilityContributor"/>
/// declares. A capability id declared twice keeps its first declaration.
/// </summary>
public sealed class LumenCapabilityCatalog : ILumenCapabilityCatalog
{
    private readonly IReadOnlyList<LumenCapabilityDescriptor> _capabilities;

    public LumenCapabilityCatalog(IEnumerable<ILumenCapabilityContributor> contributors)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        _capabilities = contributors
            .SelectMany(contributor => contributor.GetCapabilities())
            .Where(capability => seen.Add(capability.Id))
            .ToArray();
    }

    /// <inheritdoc />
    public IReadOnlyList<LumenCapabilityDescriptor> GetCapabilities() => _capabilities;

    /// <inheritdoc />
    public LumenCapabilityManifest GetManifest() => new() { Capabilities = _capabilities };
}
