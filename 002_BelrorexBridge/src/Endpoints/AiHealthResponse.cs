using Belrorex.Bridge.Api;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// The stable wire shape of the aggregated AI health read (<c>GET /v1/ai/health</c>).
/// Every section is always present; consumers branch on the per-section states.
/// </summary>
public record AiHealthResponse
{
    /// <summary>
    /// Marking each section required makes every construction site set it at compile time. That is
    /// what backs the "always present" promise.
    /// </summary>
    public required AiDaemonHealthDto Daemon { get; init; }

    public required AiActiveProviderDto Provider { get; init; }

    /// <summary>
    /// Evidence carries the lowercased enum name, and ProbeGrade is null whenever no probe grade
    /// was recorded.
    /// </summary>
    public required AgentCapabilityDto Capability { get; init; }

    /// <summary>
    /// MaxLocus uses the same token set as Provider.Locus, so consumers can compare the two
    /// directly.
    /// </summary>
    public required AiEgressHealthDto Egress { get; init; }

    public required AiPolicyHealthDto Policy { get; init; }

    /// <summary>
    /// This section reuses the host evidence shape built by
    /// LumenTopologyEndpoints.ToEvidenceResponse, so changes there alter this section too.
    /// </summary>
    public required LumenHostEvidenceResponse Topology { get; init; }

    /// <summary>The most recent provider delivery failure. Null when none recorded.</summary>
    public AiProviderErrorDto? LastProviderError { get; init; }

    /// <summary>
    /// Measured completion tokens per second — null when no measurement is available.
    /// </summary>
    public double? MeasuredTokensPerSecond { get; init; }
}

/// <summary>The daemon unit/process.</summary>
public record AiDaemonHealthDto
{
    /// <summary>running, stopped, or not-installed — the three lifecycle states.</summary>
    public required string State { get; init; }

    /// <summary>Daemon version, when running.</summary>
    public string? Version { get; init; }

    /// <summary>Daemon process id, when running.</summary>
    public int? Pid { get; init; }

    /// <summary>"bootstrapped" or "system", when installed.</summary>
    public string? Source { get; init; }

    /// <summary>The daemon's control endpoint.</summary>
    public string? Endpoint { get; init; }
}

/// <summary>The active provider and its declared locus.</summary>
public record AiActiveProviderDto
{
    /// <summary>The provider id.</summary>
    public required string Id { get; init; }

    /// <summary>The configured model, when known.</summary>
    public string? Model { get; init; }

    /// <summary>The provider's network locus wire token.</summary>
    public required string Locus { get; init; }

    /// <summary>False when no locus was declared.</summary>
    public required bool LocusDeclared { get; init; }

    /// <summary>Which transport the locus rode through.</summary>
    public string? TransportNote { get; init; }
}

/// <summary>The org-policy egress ceiling.</summary>
public record AiEgressHealthDto
{
    /// <summary>The widest locus the policy permits for this daemon's provider traffic.</summary>
    public required string MaxLocus { get; init; }

    /// <summary>True when policy supplied the ceiling.</summary>
    public required bool ManagedByPolicy { get; init; }
}
