namespace Belrorex.Bridge.Contracts;

/// <summary>
/// An evidence citation on a drift alert — the wire shape matching the cloud API's drift
/// contract. Mirrors
/// <c>Belrorex.Core.Substrate.DriftAlertRecordCitation</c> with lowercase-string enum
/// representation ("breaking" / "benign", "hard" / "advisory").
/// </summary>
public record DriftAssertionCitationResponse
{
    public required string AssertionId { get; init; }
    public required string Kind { get; init; }
    public required string Description { get; init; }
    public required string Severity { get; init; }
    public required string CommissionedStatus { get; init; }
}

/// <summary>
/// One drift alert produced by a run — either a BREAKING evidence regression or a BENIGN
/// governance-markdown addition. Fields are flat where possible: the drift capability does
/// not carry per-service actor data, so there is no Actors array on this shape.
/// <para>
/// Carries <see cref="EvidenceEnvelopeId"/>, <see cref="EvidenceEnvelopeSha256"/>, and
/// <see cref="EvidenceCapturedAtUtc"/> so operators can ground any transport suppression,
/// failure, or retention-trim decision against the reviewable evidence artifact that ran,
/// and <see cref="BaselineObservedAtUtc"/> so the before/after window the alert spans is
/// legible to the operator without inferring it from the generation.
/// </para>
/// </summary>
public record DriftAlertResponse
{
    public required string Family { get; init; }
    public required string Signal { get; init; }
    public required string Classification { get; init; }
    public required string Severity { get; init; }
    public required string Summary { get; init; }
    public string? Subject { get; init; }
    public string? PriorValue { get; init; }
    public string? CurrentValue { get; init; }
    public required string Owner { get; init; }
    public required string Contact { get; init; }
    /// <summary>
    /// Optional, unlike Owner and Contact, which the required modifier forces every producer to
    /// set.
    /// </summary>
    public string? EscalationContact { get; init; }
    public required DateTimeOffset DetectedAtUtc { get; init; }
    /// <summary>
    /// Not required, so it stays 0 unless the producer sets a repeat count.
    /// </summary>
    public int SuppressedRepeats { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an alert built without citations carries an empty list rather
    /// than null and readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<DriftAssertionCitationResponse> Assertions { get; init; } =
        Array.Empty<DriftAssertionCitationResponse>();
    public required string EvidenceEnvelopeId { get; init; }
    /// <summary>
    /// SHA-256 of the canonical bytes of the reviewable JSON evidence artifact the
    /// runner accepted for this alert's run. Equivalent to InventoryGeneration on the
    /// authoritative baseline. Lowercase hex; never a filesystem path.
    /// </summary>
    public required string EvidenceEnvelopeSha256 { get; init; }
    /// <summary>
    /// When the evidence artifact was captured (its CapturedAtUtc). The after-capture instant of
    /// the before/after window this alert spans; visible on every alert so an alert carried in a
    /// later evaluation stays legibly temporal about which capture it was drawn from.
    /// </summary>
    public required DateTimeOffset EvidenceCapturedAtUtc { get; init; }
    /// <summary>
    /// When the baseline this alert was compared against was observed (the prior accepted
    /// capture's CapturedAtUtc; for a first-data advancement that produced a genuine demotion or
    /// effective-status change, the first capture itself). The before-capture instant of the
    /// before/after window — surfaced here so an operator does not have to infer which baseline
    /// generation a change desk reaction was measured against.
    /// </summary>
    public required DateTimeOffset BaselineObservedAtUtc { get; init; }
}

/// <summary>A run refusal carried on a tick or a run-now result.</summary>
public record DriftLimitResponse
{
    public required string Code { get; init; }
    public required string Detail { get; init; }
    /// <summary>
    /// Optional, unlike Code and Detail, so a refusal can be carried without naming a family.
    /// </summary>
    public string? Family { get; init; }
}

/// <summary>
/// Typed summary of one drift run attempt — a tick, a run now, or the last run surfaced
/// with operator status. Outcome is the closed string form of
/// <c>DriftExecutionOutcome</c> ("baselineEstablished", "cleanAgainstBaseline",
/// "noBaseline", "defeatedBy"), matching how the agent profile carries runtime
/// classifications as strings ("live", "satisfied"). Identity and diagnostic detail stay
/// off the wire; <c>AttemptedAtUtc</c> is the runner's supplied clock reading.
/// </summary>
public record DriftRunResponse
{
    public required string Outcome { get; init; }
    public required DateTimeOffset AttemptedAtUtc { get; init; }
    /// <summary>
    /// Nullable while ScheduleDetail is required, so every run carries schedule text even when it
    /// has no code.
    /// </summary>
    public string? ScheduleCode { get; init; }
    public required string ScheduleDetail { get; init; }
    public DateTimeOffset? NextEligibleAtUtc { get; init; }
    /// <summary>
    /// Both flags default to false when the producer leaves them unset.
    /// </summary>
    public bool BaselineEstablished { get; init; }
    public bool BaselineAdvanced { get; init; }
    /// <summary>
    /// Not required, so both counts default to 0. Nothing in this shape ties them to the length of
    /// Alerts.
    /// </summary>
    public int BreakingCount { get; init; }
    public int BenignCount { get; init; }
    /// <summary>
    /// Alerts and Limits default to empty arrays, so a run with nothing to report still carries
    /// non-null lists.
    /// </summary>
    public IReadOnlyList<DriftAlertResponse> Alerts { get; init; } =
        Array.Empty<DriftAlertResponse>();
    public IReadOnlyList<DriftLimitResponse> Limits { get; init; } =
        Array.Empty<DriftLimitResponse>();
}
