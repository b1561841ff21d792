/*
 * Extends the core effective AI settings with hosted inference rows, an action entry and a
 * revision that reflects both sources. ResolveAsync resolves the core settings first, then the
 * hosted snapshot, then builds rows through BuildRows and the two row factories, and finally
 * recomputes the revision hash. A core failure is returned unchanged before the hosted settings
 * are read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence;

namespace Belrorex.Bridge.Services.HostedInference;

public sealed class HostedInferenceEffectiveSettingsService : IAIEffectiveSettingsService
{
    private readonly EffectiveAISettingsService _coreSettings;
    private readonly IHostedInferenceSettingsService _hostedSettings;

    public HostedInferenceEffectiveSettingsService(
        EffectiveAISettingsService coreSettings,
        IHostedInferenceSettingsService hostedSettings)
    {
        _coreSettings = coreSettings;
        _hostedSettings = hostedSettings;
    }

    public async Task<Result<EffectiveAISettings>> ResolveAsync(CancellationToken cancellationToken = default)
    {
        var core = await _coreSettings.ResolveAsync(cancellationToken);
        if (core.IsFailure) return core;
        var hosted = await _hostedSettings.ResolveAsync(cancellationToken);
        var settings = core.Value.Settings.Concat(BuildRows(hosted)).ToArray();
        // Any core entry with the same id is dropped before appending, so the result holds at most
        // one configure-hosted-inference action. It is available only when activation is writable;
        // otherwise it carries the snapshot's reason.
        var actions = core.Value.Actions
            .Where(action => action.Id != "configure-hosted-inference")
            .Append(new EffectiveSettingsAction
            {
                Id = "configure-hosted-inference",
                Label = "Configure Belrorex-hosted inference",
                Available = hosted.Activation.Writable,
                Reason = hosted.Activation.Writable ? null : hosted.Reason
            }).ToArray();
        // The revision must change whenever the core revision or any of these hosted values
        // changes, so clients that compare revisions notice hosted edits and environment changes
        // even when the core settings stay the same.
        var identity = new
        {
            core.Value.Revision,
            hosted.Activation.Environment,
            hosted.Activation.State,
            hosted.Activation.ReasonCode,
            hosted.Activation.Enabled,
            hosted.Activation.Writable,
            hosted.Activation.ControlsVisible,
            hosted.Model,
            hosted.WorkspaceId,
            hosted.WorkspaceAdminAuthorized,
            hosted.ConfigurationValid,
            hosted.CallReady
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(identity);
        // Revision becomes "sha256:" followed by 64 lowercase hex characters of the digest over
        // the serialized identity; the 'with' expression copies every other core field through
        // unchanged.
        return Result<EffectiveAISettings>.Success(core.Value with
        {
            Revision = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Settings = settings,
            Actions = actions
        });
    }

    /// <summary>
    /// Always emits six environment rows. The five device rows are added only when controls are
    /// visible, which means Development and UAT, so Production and unsupported environments expose
    /// only the read-only status rows.
    /// </summary>
    private static IReadOnlyList<EffectiveSettingRow> BuildRows(HostedInferenceSettingsSnapshot hosted)
    {
        var activation = hosted.Activation;
        var rows = new List<EffectiveSettingRow>
        {
            EnvironmentRow("hostedInference.environment", "string", activation.Environment),
            EnvironmentRow("hostedInference.activationState", "string", activation.State),
            EnvironmentRow("hostedInference.reasonCode", "string", activation.ReasonCode),
            EnvironmentRow("hostedInference.reason", "string", hosted.Reason),
            EnvironmentRow("hostedInference.enabled", "boolean", activation.Enabled),
            EnvironmentRow("hostedInference.callReady", "boolean", hosted.CallReady)
        };
        if (!activation.ControlsVisible) return rows;
        // Provider and monthly allowance are read-only in every environment. Model, workspace and
        // admin acknowledgment follow activation.Writable and take the snapshot's reason as their
        // lock reason when locked.
        rows.Add(DeviceRow("hostedInference.provider", "string", HostedInferenceSettingsSnapshot.ManagedProvider,
            false, "Provider routing is Belrorex-managed and cannot be replaced with an arbitrary target."));
        rows.Add(DeviceRow("hostedInference.model", "string", hosted.Model, activation.Writable, activation.Writable ? null : hosted.Reason));
        rows.Add(DeviceRow("hostedInference.monthlyAllowanceCredits", "integer", HostedInferenceSettingsSnapshot.MonthlyAllowanceCredits,
            false, "The Agentic subscription allowance is fixed by the commerce contract."));
        rows.Add(DeviceRow("hostedInference.workspaceId", "string", hosted.WorkspaceId, activation.Writable, activation.Writable ? null : hosted.Reason));
        rows.Add(DeviceRow("hostedInference.workspaceAdminAuthorized", "boolean", hosted.WorkspaceAdminAuthorized, activation.Writable, activation.Writable ? null : hosted.Reason));
        return rows;
    }

    /// <summary>
    /// A desktop user can never write environment rows. Only the enabled row names the flag as its
    /// source; every other row cites the host environment.
    /// </summary>
    private static EffectiveSettingRow EnvironmentRow(string key, string valueType, object? value) => new()
    {
        Key = key,
        ValueType = valueType,
        Value = value,
        EffectiveScope = "environment",
        Provenance = new EffectiveSettingProvenance { Kind = "environment", SourceReference = key == "hostedInference.enabled" ? HostedInferenceActivationResolver.FlagName : "host-environment", ActorClass = "deployment-operator" },
        Authority = new EffectiveSettingAuthority { Writable = false, Writer = "deployment-operator", Persistence = "environment", LockReason = "Change the protected deployment environment, not a desktop setting." },
        Redaction = PublicRedaction(),
        Enforcement = new EffectiveSettingEnforcement { State = "enforced", Owner = "hosted-inference-environment-gate" }
    };

    /// <summary>
    /// Enforcement reads "read-only" when the row is locked. The admin acknowledgment row names the
    /// admission service as owner; every other device row names the settings service.
    /// </summary>
    private static EffectiveSettingRow DeviceRow(string key, string valueType, object value, bool writable, string? lockReason) => new()
    {
        Key = key,
        ValueType = valueType,
        Value = value,
        EffectiveScope = "device-user",
        Provenance = new EffectiveSettingProvenance { Kind = "ai-config-file", SourceReference = "~/.belrorex/ai-config.json", ActorClass = "workspace-admin" },
        Authority = new EffectiveSettingAuthority { Writable = writable, Writer = "workspace-admin", Persistence = "device-file", LockReason = lockReason },
        Redaction = PublicRedaction(),
        Enforcement = new EffectiveSettingEnforcement { State = writable ? "enforced" : "read-only", Owner = key == "hostedInference.workspaceAdminAuthorized" ? "inference-admission-service" : "hosted-inference-settings" }
    };

    /// <summary>
    /// Every hosted row is marked public and unmasked, with reveal disallowed.
    /// </summary>
    private static EffectiveSettingRedaction PublicRedaction() => new() { Class = "public", Masked = false, RevealAllowed = false };
}
