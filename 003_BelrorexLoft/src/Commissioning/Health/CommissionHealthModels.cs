using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>One probe observation of one commissioned assertion.</summary>
/// <param name="AssertionId">The assertion observed.</param>
/// <param name="FamilyId">Its family (used for absence-vs-violation classification).</param>
/// <param name="Outcome">Pass / NotMet / Indeterminate.</param>
/// <param name="Detail">A plain, root-cause-first reason (the one-sentence why) for NotMet/Indeterminate.</param>
/// <param name="Latency">How long the probe took.</param>
/// <param name="BacklogDepth">The family-specific backlog/pending depth when known (delivery absence).</param>
/// <param name="Code">The stable code carried with the failing evidence (never the live result).</param>
public sealed record HealthObservation(
    string AssertionId,
    string FamilyId,
    HealthObservationOutcome Outcome,
    string Detail,
    TimeSpan Latency,
    int? BacklogDepth = null,
    string? Code = null);

/// <summary>A health alert: what failed, what it means, and the REFERENCE to the failing evidence. Carries no results and no doctrine ids; no verdict implication (posture/promise independence).</summary>
public sealed record CommissionHealthAlert
{
    /// <summary>The commission.</summary>
    public required string CommissionId { get; init; }

    /// <summary>The assertion failing.</summary>
    public required string AssertionId { get; init; }

    /// <summary>Its neutral family.</summary>
    public required string FamilyId { get; init; }

    /// <summary>Which drift kind (enforcement vs delivery) - presented distinctly and never collapsed.</summary>
    public required HealthAlertKind Kind { get; init; }

    /// <summary>The stable code carried with the failing evidence.</summary>
    public required string Code { get; init; }

    /// <summary>The commissioned severity carried forward from the link (routing only).</summary>
    public required CommissionedAssertionSeverity Severity { get; init; }

    /// <summary>The commissioned status carried forward.</summary>
    public required AssertionStatus CommissionedStatus { get; init; }

    /// <summary>The one-sentence why (root-cause-first).</summary>
    public required string Detail { get; init; }

    /// <summary>Reference to the retained failing evidence envelope id (not the body).</summary>
    public required string EvidenceEnvelopeId { get; init; }

    /// <summary>The SHA-256 over the failing evidence canonical payload bytes (the tie-back question, answered by reference).</summary>
    public required string EvidenceSha256 { get; init; }

    /// <summary>How many consecutive contradicting observations were seen (before alerting).</summary>
    public required int ConfirmingObservations { get; init; }

    /// <summary>When the alert was raised (UTC).</summary>
    public required DateTimeOffset RaisedAtUtc { get; init; }
}

/// <summary>Everything one monitoring run knows: the resolved commission, its schedule, the endpoint, and "now".</summary>
public sealed record CommissionHealthProbeContext(
    string CommissionId,
    CommissionedEndpointReference Endpoint,
    CommissionedMonitoringSchedule Schedule,
    DateTimeOffset NowUtc,
    string? Authorization = null);
