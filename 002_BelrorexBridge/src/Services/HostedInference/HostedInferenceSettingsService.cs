/*
 * Builds the hosted inference settings snapshot from the activation resolver and the stored AI
 * configuration, and validates and then persists edits. ResolveAsync does not turn a failed load
 * into an error result; it reports the failure through the flags and the reason text instead.
 * UpdateAsync checks activation first, then the model key, then the workspace scope, and only
 * after that writes.
 */
using System.Text.RegularExpressions;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Services.HostedInference;

/// <summary>
/// Reads and writes explicit hosted inference settings. The service never stores or returns prompt or
/// provider content; it cannot be used as a hidden cloud fallback.
/// </summary>
public sealed partial class HostedInferenceSettingsService : IHostedInferenceSettingsService
{
    private readonly HostedInferenceActivationResolver _activation;
    private readonly IAIConfigurationService _configuration;

    public HostedInferenceSettingsService(
        HostedInferenceActivationResolver activation,
        IAIConfigurationService configuration)
    {
        _activation = activation;
        _configuration = configuration;
    }

    public async Task<HostedInferenceSettingsSnapshot> ResolveAsync(CancellationToken cancellationToken = default)
    {
        var activation = _activation.Resolve();
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken);
        // A failed load leaves model and workspace null, which makes modelValid,
        // configurationValid, authorized and ready all false.
        var storedModel = loaded.IsSuccess ? loaded.Value.HostedInferenceModel?.Trim() : null;
        var modelValid = storedModel is not null && ModelKeyPattern().IsMatch(storedModel);
        var workspaceId = loaded.IsSuccess ? loaded.Value.WorkspaceId?.Trim() : null;
        var workspaceValid = AIProviderConfiguration.IsValidInferenceWorkspaceScope(workspaceId);
        // A blank workspace still counts as valid configuration. Ready, however, also demands
        // workspaceValid by itself, so readiness needs a workspace that the validator accepts.
        var configurationValid = loaded.IsSuccess && modelValid && (string.IsNullOrWhiteSpace(workspaceId) || workspaceValid);
        var authorized = loaded.IsSuccess && loaded.Value.OffDeviceVerifiedProjectionsAuthorized;
        // Ready can only be true in Development with the exact flag, because that is the only case
        // that sets Enabled.
        var ready = activation.Enabled && configurationValid && workspaceValid && authorized;

        // Checked in this order: a workspace-invalid load error, any other load failure, a
        // non-enabled activation (whose own reason passes through), then a missing model, a bad
        // workspace, and finally ready or not ready.
        var reason = loaded.IsFailure && loaded.Error.Code == "INFERENCE_WORKSPACE_INVALID"
            ? "The stored workspace scope is not a valid opaque identifier. Development remains writable so an administrator can repair it."
            : loaded.IsSuccess
            ? (activation.Enabled
                ? (modelValid
                    ? (string.IsNullOrWhiteSpace(workspaceId) || workspaceValid
                        ? (ready
                            ? "Development settings are ready for a verified D1/D2 hosted call; provider execution remains gated by the hosted provider plane."
                            : "Development is enabled, but a valid model, workspace scope, and administrator acknowledgment are still required.")
                        : "The stored workspace scope is not a valid opaque identifier. Development remains writable so an administrator can repair it.")
                    : "The stored hosted model key is missing or invalid. Development remains writable so an administrator can repair it.")
                : activation.Reason)
            : "The universal inference configuration could not be read, so hosted inference has failed closed.";

        return new HostedInferenceSettingsSnapshot
        {
            Activation = activation,
            Model = modelValid ? storedModel! : "automatic",
            WorkspaceId = workspaceId,
            WorkspaceAdminAuthorized = authorized,
            ConfigurationValid = configurationValid,
            CallReady = ready,
            Reason = reason
        };
    }

    public async Task<Result> UpdateAsync(
        HostedInferenceSettingsUpdate update,
        CancellationToken cancellationToken = default)
    {
        var activation = _activation.Resolve();
        // The gate comes first, so nothing is validated or written outside Development with the
        // flag set.
        if (!activation.Writable)
        {
            return Result.Failure(Error.Create("HOSTED_INFERENCE_DISABLED", activation.Reason));
        }

        // A null model becomes empty, which the pattern rejects because it requires at least one
        // character.
        var model = update.Model?.Trim() ?? string.Empty;
        if (!ModelKeyPattern().IsMatch(model))
        {
            return Result.Failure(Error.Create(
                "HOSTED_INFERENCE_MODEL_INVALID",
                "Hosted model must be a 1-128 character catalog key using lowercase letters, digits, '.', '_', ':', or '-'."));
        }

        var workspaceId = update.WorkspaceId?.Trim() ?? string.Empty;
        if (!AIProviderConfiguration.IsValidInferenceWorkspaceScope(workspaceId))
        {
            return Result.Failure(Error.Create(
                "INFERENCE_WORKSPACE_INVALID",
                "Workspace scope must be an opaque 1-128 character identifier using letters, digits, '.', '_', ':', or '-'."));
        }

        // Persists model, workspace and acknowledgment in one call and returns that call's result
        // as is.
        return await _configuration.SetVerifiedProjectionAuthorizationAsync(
            model,
            workspaceId,
            update.WorkspaceAdminAuthorized,
            cancellationToken);
    }

    /// <summary>
    /// The first character must be a lowercase letter or digit, followed by up to 127 of those or
    /// '.', '_', ':' or '-', for 1 to 128 characters in total. "alpha-1.2" matches, while "Alpha"
    /// and "-x" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex ModelKeyPattern();
}
