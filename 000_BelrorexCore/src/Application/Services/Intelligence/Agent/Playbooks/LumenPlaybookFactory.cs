using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>Builds playbook steps from the capability catalog, so a step always matches a declared capability.</summary>
public static class LumenPlaybookFactory
{
    /// <summary>Every execution band, one per <see cref="LumenTopology"/>.</summary>
    public static IReadOnlyList<string> AllBands { get; } =
        Enum.GetValues<LumenTopology>().Select(BandToken).ToArray();

    /// <summary>The catalog's capabilities keyed by their operation reference (first declaration wins).</summary>
    public static IReadOnlyDictionary<string, LumenCapabilityDescriptor> Descriptors(ILumenCapabilityCatalog catalog)
    {
        var descriptors = new Dictionary<string, LumenCapabilityDescriptor>(StringComparer.Ordinal);
        foreach (var capability in catalog.GetCapabilities())
            descriptors.TryAdd(capability.OperationRef, capability);
        return descriptors;
    }

    /// <summary>
    /// A step that runs the capability whose operation reference is <paramref name="tool"/>; its
    /// effect, approval, verification, retry contract and bands come from that capability.
    /// </summary>
    /// <exception cref="InvalidOperationException">No capability declares <paramref name="tool"/>.</exception>
    public static LumenPlaybookStep Step(
        IReadOnlyDictionary<string, LumenCapabilityDescriptor> descriptors,
        string id,
        string tool,
        string title,
        IReadOnlyList<string> dependsOn)
    {
        if (!descriptors.TryGetValue(tool, out var capability))
            throw new InvalidOperationException($"Playbook step '{id}' names operation '{tool}', which no capability declares.");

        return new LumenPlaybookStep
        {
            Id = id,
            CapabilityId = capability.Id,
            Tool = tool,
            Title = title,
            Effect = capability.Effect,
            RequiresApproval = capability.RequiresApproval,
            RequiresVerification = capability.RequiresVerification,
            RetryContract = capability.RetryContract,
            DependsOn = dependsOn,
            SupportedBands = capability.AllowedLoci.Select(BandToken).ToArray(),
        };
    }

    /// <summary>Wire token of a topology: <c>hosted</c>, <c>local-engine</c>, <c>local-model</c>.</summary>
    private static string BandToken(LumenTopology topology) => topology switch
    {
        LumenTopology.Hosted => "hosted",
        LumenTopology.LocalEngine => "local-engine",
        _ => "local-model",
    };
}
