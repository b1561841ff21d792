/*
 * Defines request records for changing hosted inference settings, agent autonomy and operations
 * limits, plus a support bundle record for export. Each request can carry an optional
 * ExpectedRevision string, and the bundle combines effective AI settings with an agent-run
 * operations snapshot.
 */
using Belrorex.Bridge.Services.AgentRuns;
using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Bridge.Contracts;

public sealed record HostedInferenceSettingsUpdateRequest
{
    public required string Model { get; init; }
    public required string WorkspaceId { get; init; }
    public required bool WorkspaceAdminAuthorized { get; init; }
    /// <summary>
    /// Optional, so it stays null when a caller leaves it out of the initializer.
    /// </summary>
    public string? ExpectedRevision { get; init; }
}

public record AgentAutonomyUpdateRequest
{
    public required string MaxAutonomy { get; init; }
    public string? ExpectedRevision { get; init; }
}

public sealed record LumenOperationsUpdateRequest
{
    /// <summary>
    /// These are plain ints, and nothing in this record checks their ranges or keeps zero or
    /// negative values out.
    /// </summary>
    public required int MaxSteps { get; init; }
    public required int MaxWallClockSeconds { get; init; }
    public required int MaxConcurrentBackground { get; init; }
    public required int RetentionDays { get; init; }
    public required int MaxThreads { get; init; }
    public string? ExpectedRevision { get; init; }
}

public sealed record LumenSupportBundle
{
    /// <summary>
    /// The three Included flags record whether private topology, credential material and
    /// conversation content were included in the export.
    /// </summary>
    public required int ExportVersion { get; init; }
    public required DateTimeOffset ExportedAt { get; init; }
    public required bool PrivateTopologyIncluded { get; init; }
    public required bool CredentialMaterialIncluded { get; init; }
    public required bool ConversationContentIncluded { get; init; }
    public required EffectiveAISettings EffectiveSettings { get; init; }
    public required AgentRunOperationsSnapshot AgentRuns { get; init; }
}
