using Belrorex.Core;
using Belrorex.Core.Configuration;
using Belrorex.Contracts;

namespace Belrorex.Bridge;

/// <summary>DTOs surfacing per-provider AI configuration state to the page's settings panel. Secrets never appear here.</summary>
public record AiConfigStatusResponse
{
    /// <summary>
    /// These four are required: every construction must set them, and deserialising a response that
    /// lacks one fails.
    /// </summary>
    public required string                       ActiveProvider              { get; init; }
    public required bool                         ActiveIsLocal               { get; init; }
    public required Dictionary<string, AiProviderStatusDto> Providers        { get; init; }
    public required AgentCapabilityDto           AgentCapability             { get; init; }

    /// <summary>True when an operator override exists alongside a Lab-proven NOT VIABLE verdict for this provider — the UI surfaces "override acknowledged" so a low-capability local model's unreliability doesn't live only in the dev Lab.</summary>
    public required bool                         AgentCapabilityOverride     { get; init; }

    /// <summary>Ceiling autonomy tier for this provider's model+hardware, derived from the Lab robustness grade.</summary>
    public required string                       MaxAutonomy                { get; init; }

    /// <summary>Mode-fit verdict for the active provider's model.</summary>
    public AgentModeVerdictDto?                  AgentMode                  { get; init; }

    /// <summary>Most outward egress locus this deployment may enable.</summary>
    public required string                       MaxEgressLocus             { get; init; }

    /// <summary>Whether sending data to cloud providers is allowed.</summary>
    public required bool                         CloudEgressAllowed         { get; init; }

    /// <summary>
    /// Optional, unlike the fields above, so a response may leave it null.
    /// </summary>
    public OrgPolicyStatusDto?                   OrgPolicy                  { get; init; }
}

/// <summary>The organization's policy overlay as resolved this pass: which settings IT locked, the ceilings it imposes, and any validation error.</summary>
public record OrgPolicyStatusDto
{
    public string?      SourcePath                   { get; init; }
    public bool         Invalid                      { get; init; }
    public string?      Error                        { get; init; }
    /// <summary>Dotted paths of settings locked by the organization policy that the user can't change in the UI.</summary>
    public required List<string> LockedKeys           { get; init; }
    /// <summary>
    /// The ceilings below are nullable, so a setting the policy leaves unset stays distinct from
    /// false or zero.
    /// </summary>
    public string?      MaxLocus                     { get; init; }
    public bool?        AllowByok                    { get; init; }
    public List<string>? AllowedProviders            { get; init; }
    public List<string>? PinnedProviders             { get; init; }
    public bool?        CapabilityOverrideAllowed    { get; init; }
    public string?      MaxAutonomy                  { get; init; }
    public int?         MaxAgentSteps                { get; init; }
    public int?         MaxAgentWallClockSeconds     { get; init; }
    public int?         MaxConcurrentBackgroundRuns  { get; init; }
    public int?         MaxHistoryRetentionDays      { get; init; }
    public int?         MaxHistoryThreads            { get; init; }
    public bool?        AiEnabled                    { get; init; }
    public string?      TelemetryMaxConsent          { get; init; }
}

public record AgentCapabilityDto
{
    public required bool   Capable        { get; init; }
    public required bool   Degraded       { get; init; }
    public required string Reason         { get; init; }
    /// <summary>
    /// Defaults to the decider's no-report marker, so a capability built without evidence still
    /// carries that marker rather than null.
    /// </summary>
    public          string Evidence       { get; init; } = AgentCapabilityDecider.EvidenceNoReport;
    /// <summary>
    /// Defaults to false when not set; ProbeGrade and ProbedAt may stay null alongside it.
    /// </summary>
    public          bool   ProbeRequired  { get; init; }
    public          string? ProbeGrade    { get; init; }
    public          DateTimeOffset? ProbedAt { get; init; }
}

/// <summary>Request body for enabling or disabling the agent capability override.</summary>
public record AgentOverrideUpdateRequest
{
    /// <summary>
    /// Required, so System.Text.Json rejects a body that omits it instead of reading it as false; a
    /// missing field can never silently turn the override off.
    /// </summary>
    public required bool   Enabled          { get; init; }

    /// <summary>Revision from the override GET this caller previously loaded. A mismatch (or the override vanishing) rejects the write.</summary>
    public string?          ExpectedRevision { get; init; }
}
