using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>A topology admission verdict: the decision, its reasons and the host evidence it was computed from.</summary>
public sealed record LumenTopologyVerdict
{
    /// <summary>Wire-format version of the verdict.</summary>
    public const string CurrentSchemaVersion = "1";

    public string SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string CapabilityId { get; init; }
    public required bool Admitted { get; init; }
    public required LumenAdmissionBand Band { get; init; }
    public required LumenTopology Topology { get; init; }
    public required IReadOnlyList<LumenVerdictReason> Reasons { get; init; }
    public required LumenHostEvidence Evidence { get; init; }
}

/// <summary>Why a verdict is not plain admission, and what the caller can do about it.</summary>
public sealed record LumenVerdictReason(LumenVerdictReasonCode Code, string Message, LumenVerdictRemedy Remedy);

/// <summary>A step that clears a reason: a stable code, a label, and where to take it when there is a place.</summary>
public sealed record LumenVerdictRemedy(string Code, string Label, string? Target = null);

/// <summary>The stable code of a verdict reason.</summary>
public readonly record struct LumenVerdictReasonCode(string Value)
{
    public static LumenVerdictReasonCode NotEntitled { get; } = new("TIER_NOT_ENTITLED");
    public static LumenVerdictReasonCode ProductMismatch { get; } = new("PRODUCT_MISMATCH");
    public static LumenVerdictReasonCode DataClassNotAllowed { get; } = new("DATA_CLASS_NOT_ALLOWED");
    public static LumenVerdictReasonCode AiDisabled { get; } = new("AI_NOT_CONFIGURED");
    public static LumenVerdictReasonCode TopologyNotAllowed { get; } = new("TOPOLOGY_NOT_ALLOWED");
    public static LumenVerdictReasonCode ProbeRequired { get; } = new("PROBE_REQUIRED");
    public static LumenVerdictReasonCode ModelCapabilityMissing { get; } = new("MODEL_CAPABILITY_MISSING");
    public static LumenVerdictReasonCode ContextTooSmall { get; } = new("CONTEXT_TOO_SMALL");
    public static LumenVerdictReasonCode TransportUnavailable { get; } = new("TRANSPORT_UNAVAILABLE");
    public static LumenVerdictReasonCode ApprovalRequired { get; } = new("APPROVAL_REQUIRED");
    public static LumenVerdictReasonCode MemoryPressure { get; } = new("MEMORY_PRESSURE");
}
