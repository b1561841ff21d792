using System.Security.Cryptography;
using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// The core AI settings as effective rows: the active provider, the egress policy the judge access
/// policy enforces, and each configured provider's endpoint, model, declared locus and key (never its
/// value). Private and loopback endpoints are masked. The revision is a hash over every row and action.
/// </summary>
public sealed class EffectiveAISettingsService : IAIEffectiveSettingsService
{
    private readonly IAIConfigurationService _configuration;

    public EffectiveAISettingsService(IAIConfigurationService configuration) => _configuration = configuration;

    /// <inheritdoc />
    public async Task<Result<EffectiveAISettings>> ResolveAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (loaded.IsFailure)
            return Result<EffectiveAISettings>.Failure(loaded.Error);

        var config = loaded.Value;
        var rows = new List<EffectiveSettingRow>
        {
            Row("ai.activeProvider", "string", config.ActiveProvider, "AI:ActiveProvider", "ai-provider-resolver"),
            Row("ai.deploymentMode", "string", config.DeploymentMode.ToString(), "AI:DeploymentMode", "judge-access-policy"),
            Row("ai.maxEgressLocus", "string", NetworkLocusMapping.ToWireToken(config.EffectiveMaxEgressLocus), "AI:MaxEgressLocus", "judge-access-policy"),
            Row("ai.baaOptIn", "boolean", config.BaaOptIn, "AI:BaaOptIn", "judge-access-policy"),
            Row("ai.requireOnDeviceForAnyContent", "boolean", config.RequireOnDeviceForAnyContent, "AI:RequireOnDeviceForAnyContent", "judge-access-policy"),
        };
        foreach (var (id, settings) in config.Providers.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var prefix = $"ai.providers.{id}";
            rows.Add(Row($"{prefix}.endpoint", "string", MaskPrivateTarget(settings.Endpoint), $"AI:Providers:{id}:Endpoint", "ai-provider-resolver",
                masked: NetworkLocusResolver.Resolve(settings.Endpoint) != NetworkLocus.Public));
            rows.Add(Row($"{prefix}.model", "string", settings.Model, $"AI:Providers:{id}:Model", "ai-provider-resolver"));
            rows.Add(Row($"{prefix}.declaredLocus", "string",
                settings.DeclaredLocus is { } locus ? NetworkLocusMapping.ToWireToken(locus) : null,
                $"AI:Providers:{id}:DeclaredLocus", "judge-access-policy"));
            rows.Add(Row($"{prefix}.apiKey", "secret", null, $"AI:Providers:{id}:ApiKey", "ai-provider-resolver",
                masked: !string.IsNullOrEmpty(settings.ApiKey), secret: true));
        }

        var active = config.ActiveSettings;
        var actions = new[]
        {
            new EffectiveSettingsAction
            {
                Id = "probe-provider",
                Label = "Run the agent capability test",
                Available = !string.IsNullOrWhiteSpace(active?.Endpoint),
                Reason = string.IsNullOrWhiteSpace(active?.Endpoint) ? "No AI provider with an endpoint is configured." : null,
            },
        };

        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { rows, actions });
        return Result<EffectiveAISettings>.Success(new EffectiveAISettings
        {
            Revision = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Settings = rows,
            Actions = actions,
        });
    }

    /// <summary>
    /// The endpoint with its host hidden when it is on this machine or a private network
    /// (<c>http://[private]:8080/v1</c>); a public endpoint is returned as it is, null stays null.
    /// </summary>
    public static string? MaskPrivateTarget(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return endpoint;
        var locus = NetworkLocusResolver.Resolve(endpoint);
        if (locus == NetworkLocus.Public)
            return endpoint;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return "[private]";
        var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port;
        var label = locus == NetworkLocus.Loopback ? "[loopback]" : "[private]";
        return $"{uri.Scheme}://{label}{port}{uri.AbsolutePath.TrimEnd('/')}";
    }

    private static EffectiveSettingRow Row(
        string key, string valueType, object? value, string source, string owner, bool masked = false, bool secret = false) => new()
    {
        Key = key,
        ValueType = valueType,
        Value = value,
        EffectiveScope = "deployment",
        Provenance = new EffectiveSettingProvenance { Kind = "app-settings", SourceReference = source, ActorClass = "deployment-operator" },
        Authority = new EffectiveSettingAuthority
        {
            Writable = false,
            Writer = "deployment-operator",
            Persistence = "app-settings",
            LockReason = "Change the application's AI settings, not a desktop setting.",
        },
        Redaction = new EffectiveSettingRedaction { Class = secret ? "secret" : masked ? "private-topology" : "public", Masked = masked, RevealAllowed = false },
        Enforcement = new EffectiveSettingEnforcement { State = "enforced", Owner = owner },
    };
}
