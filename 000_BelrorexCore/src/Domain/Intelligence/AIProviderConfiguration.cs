using System.Text.RegularExpressions;

namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// The AI configuration of a deployment: the providers, which one is active, and the egress policy
/// the judge access policy enforces.
/// </summary>
public sealed partial record AIProviderConfiguration
{
    /// <summary>Id of the provider in use; a key of <see cref="Providers"/>.</summary>
    public string ActiveProvider { get; init; } = string.Empty;

    /// <summary>Configured providers by id (case-insensitive).</summary>
    public IReadOnlyDictionary<string, AIProviderSettings> Providers { get; init; } =
        new Dictionary<string, AIProviderSettings>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Deployment mode of the judge access policy.</summary>
    public AIDeploymentMode DeploymentMode { get; init; } = AIDeploymentMode.Hybrid;

    /// <summary>True when a business associate agreement covers sending live content to a public provider.</summary>
    public bool BaaOptIn { get; init; }

    /// <summary>True when any content, synthetic or not, must stay on the device.</summary>
    public bool RequireOnDeviceForAnyContent { get; init; }

    /// <summary>Egress ceiling set by the operator; null leaves the default.</summary>
    public NetworkLocus? MaxEgressLocus { get; init; }

    /// <summary>Egress ceiling in force: the configured one, else the private network.</summary>
    public NetworkLocus EffectiveMaxEgressLocus => MaxEgressLocus ?? NetworkLocus.Private;

    /// <summary>Hosted inference model key stored by an administrator.</summary>
    public string? HostedInferenceModel { get; init; }

    /// <summary>Workspace scope of hosted inference.</summary>
    public string? WorkspaceId { get; init; }

    /// <summary>True when an administrator authorized verified projections to leave the device.</summary>
    public bool OffDeviceVerifiedProjectionsAuthorized { get; init; }

    /// <summary>Settings of the active provider, or null when it has none.</summary>
    public AIProviderSettings? ActiveSettings =>
        Providers.TryGetValue(ActiveProvider, out var settings) ? settings : null;

    /// <summary>
    /// True when <paramref name="workspaceId"/> is an opaque 1-128 character identifier of letters,
    /// digits, '.', '_', ':' or '-'.
    /// </summary>
    public static bool IsValidInferenceWorkspaceScope(string? workspaceId) =>
        workspaceId is not null && WorkspaceScopePattern().IsMatch(workspaceId);

    [GeneratedRegex("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkspaceScopePattern();
}
