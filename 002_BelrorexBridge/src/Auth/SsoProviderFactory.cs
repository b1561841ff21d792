using Belrorex.Loft.Enterprise;
using WorkOS;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Factory that builds an ISsoProvider from an organization's configured SSO
/// providers. Returns null when the providers cannot be loaded, none are
/// configured, or none is enabled. An enabled provider of type "workos" uses
/// WorkOS when a client is available; any other provider falls back to
/// ConfiguredSsoProvider, which fails closed.
/// </summary>
public class SsoProviderFactory : ISsoProviderFactory
{
    private readonly IEnterpriseRepository _repo;
    private readonly ILogger<SsoProviderFactory> _logger;
    private readonly WorkOSClient? _workosClient;

    /// <summary>
    /// Without a WorkOS client, "workos" configurations are served by ConfiguredSsoProvider.
    /// </summary>
    public SsoProviderFactory(IEnterpriseRepository repo, ILogger<SsoProviderFactory> logger)
    {
        _repo = repo;
        _logger = logger;
        _workosClient = null;
    }

    public SsoProviderFactory(
        IEnterpriseRepository repo,
        ILogger<SsoProviderFactory> logger,
        WorkOSClient workosClient)
    {
        _repo = repo;
        _logger = logger;
        _workosClient = workosClient;
    }

    public async Task<ISsoProvider?> GetProviderAsync(Guid orgId, CancellationToken ct = default)
    {
        var result = await _repo.GetSsoProvidersAsync(orgId, ct);
        // A failed load and an empty list both return null, so callers cannot tell them apart.
        if (!result.IsSuccess || result.Value!.Count == 0)
            return null;

        // The first enabled entry in repository order wins. Any later enabled providers are
        // ignored.
        var config = result.Value!.FirstOrDefault(p => p.Enabled);
        if (config is null)
            return null;

        // The match is exact and case-sensitive, so "WorkOS" falls through to
        // ConfiguredSsoProvider.
        if (config.ProviderType == "workos" && _workosClient is not null)
            return new WorkOSSsoProvider(config, _workosClient, _logger);

        return new ConfiguredSsoProvider(config, _logger);
    }

    public async Task<IReadOnlyList<SsoProviderConfig>> GetConfiguredProvidersAsync(
        Guid orgId,
        CancellationToken ct = default)
    {
        var result = await _repo.GetSsoProvidersAsync(orgId, ct);
        // A failed load is reported as an empty list, the same as an org with no providers.
        return result.IsSuccess ? result.Value! : Array.Empty<SsoProviderConfig>();
    }
}

/// <summary>
/// Provider for an org that has SSO configured but no protocol exchange
/// available. AuthenticateAsync returns IsSuccess=false with a fixed message,
/// and ValidateSessionAsync always returns false.
/// </summary>
internal sealed class ConfiguredSsoProvider : ISsoProvider
{
    private readonly SsoProviderConfig _config;
    private readonly ILogger _logger;

    public ConfiguredSsoProvider(SsoProviderConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
    }

    public string ProviderType => _config.ProviderType;

    public async Task<SsoAuthResult> AuthenticateAsync(string assertionOrCode, CancellationToken ct = default)
    {
        // This keeps the async signature while doing no asynchronous work.
        await Task.CompletedTask;
        _logger.LogInformation(
            "SSO authentication attempt via {ProviderType} for org {OrgId}",
            _config.ProviderType, _config.OrgId);

        // OrgId is filled even on failure so callers can attribute the attempt.
        return new SsoAuthResult(
            IsSuccess: false,
            UserId: null,
            Email: null,
            OrgId: _config.OrgId.ToString(),
            ErrorMessage: "SSO protocol exchange not yet implemented — configure via Supabase Auth SSO");
    }

    public async Task<bool> ValidateSessionAsync(string sessionToken, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        _logger.LogDebug("SSO session validation for {ProviderType}", _config.ProviderType);
        // Every session token is rejected.
        return false;
    }
}
