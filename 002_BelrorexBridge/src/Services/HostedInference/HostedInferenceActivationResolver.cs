/*
 * Maps the host environment name and the hosted-inference flag to one fixed activation outcome,
 * which other services read to decide whether hosted inference runs, can be edited and is shown.
 * Resolve reads configuration and environment on every call instead of caching, so a changed flag
 * is seen on the next call. Only Development with the flag set to exactly "true" yields an
 * enabled, writable result; every other combination is disabled.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Belrorex.Bridge.Services.HostedInference;

/// <summary>
/// Immutable outcome of one resolution; in every case Resolve builds, Enabled implies Writable and
/// ControlsVisible, and ControlsVisible is true only for Development and UAT.
/// </summary>
public sealed record HostedInferenceActivation
{
    public required string Environment { get; init; }
    public required string State { get; init; }
    public required string ReasonCode { get; init; }
    public required string Reason { get; init; }
    public required bool Enabled { get; init; }
    public required bool Writable { get; init; }
    public required bool ControlsVisible { get; init; }
}

public sealed class HostedInferenceActivationResolver
{
    /// <summary>
    /// Configuration key whose value must equal "true" exactly; the effective settings rows also
    /// report it as the source of the enabled row.
    /// </summary>
    public const string FlagName = "BELROREX_HOSTED_INFERENCE_ENABLED";
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _hostEnvironment;

    public HostedInferenceActivationResolver(IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        _configuration = configuration;
        _hostEnvironment = hostEnvironment;
    }

    public HostedInferenceActivation Resolve()
    {
        var environment = CanonicalEnvironment(_hostEnvironment.EnvironmentName);
        // Ordinal comparison means "True", " true" or "1" all count as off, as does a missing key,
        // which reads as null.
        var exactTrue = string.Equals(_configuration[FlagName], "true", StringComparison.Ordinal);
        return environment switch
        {
            "Development" when exactTrue => State(environment, "development-enabled", "HOSTED_INFERENCE_DEVELOPMENT_ENABLED", "Hosted inference configuration is enabled for Development qualification only.", enabled: true, writable: true, controlsVisible: true),
            "Development" => State(environment, "disabled", "HOSTED_INFERENCE_FLAG_DISABLED", "Hosted inference is off because BELROREX_HOSTED_INFERENCE_ENABLED is absent or is not exactly 'true'.", controlsVisible: true),
            "UAT" when exactTrue => State(environment, "uat-approval-required", "HOSTED_INFERENCE_UAT_NOT_ACTIVATED", "The UAT flag is present, but this build keeps hosted inference read-only until the approved qualification slice activates it.", controlsVisible: true),
            "UAT" => State(environment, "uat-disabled", "HOSTED_INFERENCE_UAT_DISABLED", "Hosted inference is read-only in UAT and remains off until a time-bound qualification run is approved.", controlsVisible: true),
            "Production" when exactTrue => State(environment, "production-approval-required", "HOSTED_INFERENCE_PRODUCTION_NOT_ACTIVATED", "The Production flag is present, but public controls and execution remain closed until the release gates are approved."),
            "Production" => State(environment, "production-disabled", "HOSTED_INFERENCE_PRODUCTION_DISABLED", "Hosted inference is disabled in Production pending safety, wallet, claims, and commerce approval."),
            _ => State(environment, "unsupported-environment", "HOSTED_INFERENCE_ENVIRONMENT_UNSUPPORTED", "Hosted inference fails closed because the active host environment is not Development, UAT, or Production.")
        };
    }

    /// <summary>
    /// Defaults leave every capability flag false, so each call has to opt in to each capability
    /// explicitly.
    /// </summary>
    private static HostedInferenceActivation State(string environment, string state, string reasonCode, string reason,
        bool enabled = false, bool writable = false, bool controlsVisible = false) => new()
    {
        Environment = environment,
        State = state,
        ReasonCode = reasonCode,
        Reason = reason,
        Enabled = enabled,
        Writable = writable,
        ControlsVisible = controlsVisible
    };

    /// <summary>
    /// Folds aliases case-insensitively, so "staging" or "uat" become "UAT" and "production"
    /// becomes "Production". Null or empty becomes "Unknown". Any other name, for example "QA",
    /// passes through unchanged and lands in the unsupported arm of Resolve, which still reports
    /// that name.
    /// </summary>
    private static string CanonicalEnvironment(string environment) => environment switch
    {
        _ when string.Equals(environment, Environments.Development, StringComparison.OrdinalIgnoreCase) => "Development",
        _ when string.Equals(environment, "UAT", StringComparison.OrdinalIgnoreCase) || string.Equals(environment, Environments.Staging, StringComparison.OrdinalIgnoreCase) => "UAT",
        _ when string.Equals(environment, Environments.Production, StringComparison.OrdinalIgnoreCase) => "Production",
        null or "" => "Unknown",
        _ => environment
    };
}
