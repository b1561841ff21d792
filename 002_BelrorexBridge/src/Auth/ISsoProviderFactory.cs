using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Builds the SSO provider of an organisation from its stored configuration.
/// </summary>
public interface ISsoProviderFactory
{
    /// <summary>The organisation's first enabled provider, or null when none is configured.</summary>
    Task<ISsoProvider?> GetProviderAsync(Guid orgId, CancellationToken ct = default);

    /// <summary>All providers configured for the organisation.</summary>
    Task<IReadOnlyList<SsoProviderConfig>> GetConfiguredProvidersAsync(Guid orgId, CancellationToken ct = default);
}
