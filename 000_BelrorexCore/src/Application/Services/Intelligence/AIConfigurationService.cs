using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// The AI configuration from the application's settings (section <c>AI</c>, so environment
/// variables such as <c>AI__Providers__local__Endpoint</c> work too), plus the hosted-inference
/// values an administrator stores and the providers' capability test records, kept in a JSON file (<c>AI:StatePath</c>, default
/// <c>~/.belrorex/ai-settings.json</c>).
/// </summary>
/// <remarks>
/// Keys: <c>AI:ActiveProvider</c> (default: the only or first provider), <c>AI:Providers:{id}:Endpoint</c>,
/// <c>:ApiKey</c>, <c>:Model</c>, <c>:DeclaredLocus</c> (Loopback, Private, Public), <c>:Streaming</c>,
/// <c>:TimeoutSeconds</c>; <c>AI:DeploymentMode</c> (Hybrid, OnDevice), <c>AI:BaaOptIn</c>,
/// <c>AI:RequireOnDeviceForAnyContent</c>, <c>AI:MaxEgressLocus</c>.
/// </remarks>
public sealed class AIConfigurationService : IAIConfigurationService
{
    private static readonly JsonSerializerOptions StateOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IConfigurationSection _section;
    private readonly string _statePath;
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    public AIConfigurationService(IConfiguration configuration)
    {
        _section = configuration.GetSection("AI");
        _statePath = _section["StatePath"] is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "ai-settings.json");
    }

    /// <inheritdoc />
    public async Task<Result<AIProviderConfiguration>> LoadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var providers = new Dictionary<string, AIProviderSettings>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in _section.GetSection("Providers").GetChildren())
        {
            var locus = provider["DeclaredLocus"];
            NetworkLocus? declared = null;
            if (!string.IsNullOrWhiteSpace(locus))
            {
                if (!Enum.TryParse<NetworkLocus>(locus, ignoreCase: true, out var parsed))
                    return Invalid($"AI:Providers:{provider.Key}:DeclaredLocus '{locus}' is not Loopback, Private or Public.");
                declared = parsed;
            }

            providers[provider.Key] = new AIProviderSettings
            {
                Endpoint = provider["Endpoint"],
                ApiKey = provider["ApiKey"],
                Model = provider["Model"],
                DeclaredLocus = declared,
                Streaming = !bool.TryParse(provider["Streaming"], out var streaming) || streaming,
                TimeoutSeconds = int.TryParse(provider["TimeoutSeconds"], out var timeout) && timeout > 0 ? timeout : 120,
            };
        }

        var active = _section["ActiveProvider"];
        if (string.IsNullOrWhiteSpace(active))
            active = providers.Keys.FirstOrDefault() ?? string.Empty;

        var mode = AIDeploymentMode.Hybrid;
        if (_section["DeploymentMode"] is { Length: > 0 } modeText && !Enum.TryParse(modeText, ignoreCase: true, out mode))
            return Invalid($"AI:DeploymentMode '{modeText}' is not Hybrid or OnDevice.");

        NetworkLocus? ceiling = null;
        if (_section["MaxEgressLocus"] is { Length: > 0 } ceilingText)
        {
            if (!Enum.TryParse<NetworkLocus>(ceilingText, ignoreCase: true, out var parsedCeiling))
                return Invalid($"AI:MaxEgressLocus '{ceilingText}' is not Loopback, Private or Public.");
            ceiling = parsedCeiling;
        }

        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        if (state.IsFailure)
            return Result<AIProviderConfiguration>.Failure(state.Error);
        foreach (var (id, probe) in state.Value.CapabilityProbes)
            if (providers.TryGetValue(id, out var probed))
                providers[id] = probed with { CapabilityProbe = probe };
        if (!string.IsNullOrWhiteSpace(state.Value.WorkspaceId) &&
            !AIProviderConfiguration.IsValidInferenceWorkspaceScope(state.Value.WorkspaceId))
            return Result<AIProviderConfiguration>.Failure(Error.Create(
                "INFERENCE_WORKSPACE_INVALID", "The stored inference workspace scope is not a valid opaque identifier."));

        return Result<AIProviderConfiguration>.Success(new AIProviderConfiguration
        {
            ActiveProvider = active,
            Providers = providers,
            DeploymentMode = mode,
            BaaOptIn = bool.TryParse(_section["BaaOptIn"], out var baa) && baa,
            RequireOnDeviceForAnyContent = bool.TryParse(_section["RequireOnDeviceForAnyContent"], out var onDevice) && onDevice,
            MaxEgressLocus = ceiling,
            HostedInferenceModel = state.Value.HostedInferenceModel,
            WorkspaceId = state.Value.WorkspaceId,
            OffDeviceVerifiedProjectionsAuthorized = state.Value.OffDeviceVerifiedProjectionsAuthorized,
        });
    }

    /// <inheritdoc />
    public async Task<Result> SetVerifiedProjectionAuthorizationAsync(
        string model,
        string workspaceId,
        bool authorized,
        CancellationToken cancellationToken = default)
    {
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            var state = (current.IsSuccess ? current.Value : new StoredState()) with
            {
                HostedInferenceModel = model,
                WorkspaceId = workspaceId,
                OffDeviceVerifiedProjectionsAuthorized = authorized,
            };
            return await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result> SaveCapabilityProbeAsync(
        string providerId,
        CapabilityProbeRecord record,
        CancellationToken cancellationToken = default)
    {
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            if (current.IsFailure)
                return Result.Failure(current.Error);
            var probes = new Dictionary<string, CapabilityProbeRecord>(current.Value.CapabilityProbes, StringComparer.OrdinalIgnoreCase)
            {
                [providerId] = record,
            };
            return await WriteStateAsync(current.Value with { CapabilityProbes = probes }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    private async Task<Result> WriteStateAsync(StoredState state, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
            var temp = _statePath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state, StateOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temp, _statePath, overwrite: true);
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Failure(Error.Create("AI_SETTINGS_WRITE_FAILED", $"The AI settings could not be stored: {ex.Message}"));
        }
    }

    private async Task<Result<StoredState>> ReadStateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_statePath))
            return Result<StoredState>.Success(new StoredState());
        try
        {
            await using var stream = File.OpenRead(_statePath);
            var state = await JsonSerializer.DeserializeAsync<StoredState>(stream, StateOptions, cancellationToken).ConfigureAwait(false);
            return Result<StoredState>.Success(state ?? new StoredState());
        }
        catch (JsonException ex)
        {
            return Result<StoredState>.Failure(Error.Create("AI_SETTINGS_INVALID", $"The stored AI settings are not valid JSON: {ex.Message}"));
        }
    }

    private static Result<AIProviderConfiguration> Invalid(string message) =>
        Result<AIProviderConfiguration>.Failure(Error.Validation(message));

    /// <summary>The values an administrator stores.</summary>
    private sealed record StoredState
    {
        public string? HostedInferenceModel { get; init; }
        public string? WorkspaceId { get; init; }
        public bool OffDeviceVerifiedProjectionsAuthorized { get; init; }
        public Dictionary<string, CapabilityProbeRecord> CapabilityProbes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
