namespace Belrorex.Core.Domain.Intelligence;

/// <summary>What the judge access policy needs to decide whether a request may reach a provider.</summary>
public sealed record JudgeAccessContext
{
    public AIDeploymentMode Mode { get; init; }
    public bool ProviderIsLocal { get; init; }
    public bool ContentIsSynthetic { get; init; }
    public bool BaaOptIn { get; init; }
    public bool RequireOnDeviceForAnyContent { get; init; }
    public NetworkLocus MaxEgressLocus { get; init; }

    /// <summary>Locus the operator declared for the provider; null when undeclared.</summary>
    public NetworkLocus? ProviderLocus { get; init; }
    public string? ProviderId { get; init; }
    public string? Endpoint { get; init; }

    /// <summary>Characters of prompt and payload that would leave the process.</summary>
    public int ContentLength { get; init; }
}
