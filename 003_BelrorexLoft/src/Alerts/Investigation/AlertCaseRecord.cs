/*
 * Immutable records hold an alert case's identity, scope, severity, acknowledgement, assignment,
 * occurrence counters and resolution fields, plus a detail shape that bundles the case with its
 * latest occurrence and findings.
 */
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Members marked required must be set in the object initializer, and init-only setters let
/// with-expressions yield altered copies; nullable members may stay null.
/// </summary>
public record AlertCaseRecord
{
    public required Guid Id { get; init; }
    public required string FingerprintKey { get; init; }
    public string? OrganizationId { get; init; }
    public string? WorkspaceId { get; init; }
    public required string InterfaceId { get; init; }
    public required string InterfaceName { get; init; }
    public string? FacilityName { get; init; }
    public string? ChannelName { get; init; }
    public required AlertCaseClass AlertClass { get; init; }
    public string? AlertKind { get; init; }
    public required string SourceSeverity { get; init; }
    /// <summary>
    /// Kept separate from SourceSeverity so both values are carried together, with the optional
    /// policy id and version alongside.
    /// </summary>
    public required string EffectiveSeverity { get; init; }
    public string? SeverityPolicyId { get; init; }
    public string? SeverityPolicyVersion { get; init; }
    public required string Title { get; init; }
    public required AlertCaseStatus Status { get; init; }
    public DateTime? AcknowledgedAt { get; init; }
    public string? AcknowledgedBy { get; init; }
    public AlertAssignee? Assignee { get; init; }
    public required DateTime FirstSeenAt { get; init; }
    public required DateTime LastSeenAt { get; init; }
    public required int OccurrenceCount { get; init; }
    public required Guid LatestOccurrenceId { get; init; }
    public required AlertDeliveryState LatestDeliveryState { get; init; }
    public string? Standard { get; init; }
    public string? StandardVersion { get; init; }
    public string? MessageType { get; init; }
    public string? Transport { get; init; }
    public Guid? PreviousAlertId { get; init; }
    public AlertResolutionCode? ResolutionCode { get; init; }
    public string? ResolutionNote { get; init; }
    public DateTime? ResolvedAt { get; init; }
    public string? ResolvedBy { get; init; }
    public required long Version { get; init; }
}

/// <summary>
/// Record equality compares Alert and LatestOccurrence through their own Equals, but Findings only
/// by list reference, so equal contents in different lists differ.
/// </summary>
public record AlertCaseDetail
{
    public required AlertCaseRecord Alert { get; init; }
    public required AlertOccurrenceRecord LatestOccurrence { get; init; }
    public required IReadOnlyList<AlertFindingRecord> Findings { get; init; }
}
