/*
 * Carries hosted inference data between services: the update record holds the three values
 * UpdateAsync validates and persists, and the snapshot is what ResolveAsync returns and the
 * effective settings service turns into rows.
 */
namespace Belrorex.Bridge.Services.HostedInference;

public sealed record HostedInferenceSettingsUpdate(
    string Model,
    string WorkspaceId,
    bool WorkspaceAdminAuthorized);

public sealed record HostedInferenceSettingsSnapshot
{
    public const string ManagedProvider = "belrorex-hosted";
    public const int MonthlyAllowanceCredits = 300;

    public required HostedInferenceActivation Activation { get; init; }
    public required string Model { get; init; }
    public required string WorkspaceId { get; init; }
    public required bool WorkspaceAdminAuthorized { get; init; }
    public required bool ConfigurationValid { get; init; }
    public required bool CallReady { get; init; }
    public required string Reason { get; init; }
}
