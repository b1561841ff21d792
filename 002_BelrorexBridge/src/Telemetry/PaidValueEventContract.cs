/*
 * Holds a fixed lookup table of paid-value events, keyed by "product/event" name with ordinal,
 * case-sensitive matching, and maps each name to its owning product, its value moment and the
 * bounded properties it may carry. Each property definition pairs a required flag with the exact
 * set of strings allowed for it. The table is built once, when the static class is first touched,
 * and is only read afterwards through the membership check and the try-get lookup. The bridge's
 * egress path calls the membership check to decide whether an event's distinct id must parse as a
 * GUID before the event reaches scrubbing.
 */
using System.Collections.Generic;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Belrorex-owned paid-value product contract. Mirrors the canonical JSON
/// artifact at `contracts/paid-value/governed-operations.v1.json`; any
/// monetization gating, SLI rollups, or dashboards must use these event
/// names and enum values. Raw events are retained in PostHog for
/// <see cref="PostHogRawRetentionDays"/> days; aggregate counters (no
/// per-event identifiers) for <see cref="PostHogAggregateRetentionDays"/>
/// days. The event layer carries only bounded enums, bucketed
/// counts, and stable targets — never document, file, patient, record,
/// PHI, endpoint, or source-system content.
/// </summary>
public static class PaidValueEventContract
{
    /// <summary>
    /// Because this is a const, any assembly that references it copies the value in at its own
    /// build, so changing it here does not reach those assemblies until they are rebuilt.
    /// </summary>
    public const string ContractVersion = "2026-08-paid-value.v1";

    /// <summary>
    /// SHA-256 hex of the canonical UTF-8, LF-normalized, trailing-newline
    /// JSON bytes of `contracts/paid-value/governed-operations.v1.json`.
    /// </summary>
    public const string ContractDigest =
        "04806f3a7105ad2622d65d18ba49d83c9c96774bbe4bf536d2450cc3bcd3a1f3";
    /// <summary>
    /// A count of days, not a TimeSpan; this class only publishes it and applies no retention
    /// itself.
    /// </summary>
    public const int PostHogRawRetentionDays = 365;
    /// <summary>
    /// Aggregates outlive raw events: 730 days against 365, twice the raw window.
    /// </summary>
    public const int PostHogAggregateRetentionDays = 730;
    /// <summary>
    /// Unlike the two day counts above, local retention is a descriptive string rather than a
    /// number, so code that expects days cannot read it as one.
    /// </summary>
    public const string LocalRetention = "until-workspace-clear";

    /// <summary>
    /// These three property keys carry a "belrorex" prefix, and none of them appears among any
    /// event's bounded property names below, so they cannot collide with an event's own fields.
    /// </summary>
    public const string ContractVersionProperty = "belrorexContractVersion";
    public const string ProductProperty = "belrorexProduct";
    public const string MomentProperty = "belrorexValueMoment";

    /// <summary>
    /// Each key is the product name, a slash, then the event name, and the first constructor
    /// argument repeats that same product. In all thirteen entries every property is marked
    /// required, and each entry has a "surface" property with the same five allowed values.
    /// Allowed-value sets also use ordinal comparison, so "Desktop" would not match "desktop". For
    /// example, "migrate/paid_reconciliation_evidence_produced" carries three properties (surface,
    /// phase and outcome), while "post/paid_regression_caught" carries only surface.
    /// </summary>
    public static IReadOnlyDictionary<string, PaidValueEventDefinition> Events { get; } =
        new Dictionary<string, PaidValueEventDefinition>(StringComparer.Ordinal)
        {
            ["post/paid_message_repaired_or_proven"] = new(
                "post",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["outcome"] = new(true, new HashSet<string>(new[] { "repaired", "proven" }, StringComparer.Ordinal))
                }),
            ["post/paid_profile_or_pin_reused"] = new(
                "post",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["reuseKind"] = new(true, new HashSet<string>(new[] { "profile", "pin" }, StringComparer.Ordinal))
                }),
            ["post/paid_regression_caught"] = new(
                "post",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal))
                }),
            ["agentic/paid_recommendation_accepted"] = new(
                "agentic",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["recommendationKind"] = new(true, new HashSet<string>(new[] { "repair", "generation", "investigation", "mapping", "other" }, StringComparer.Ordinal))
                }),
            ["agentic/paid_governed_playbook_completed"] = new(
                "agentic",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["outcome"] = new(true, new HashSet<string>(new[] { "completed", "completed_with_review" }, StringComparer.Ordinal))
                }),
            ["conform/paid_scorecard_produced"] = new(
                "conform",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["scope"] = new(true, new HashSet<string>(new[] { "single_endpoint", "multi_endpoint" }, StringComparer.Ordinal))
                }),
            ["conform/paid_regression_detected"] = new(
                "conform",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["severity"] = new(true, new HashSet<string>(new[] { "info", "warning", "error" }, StringComparer.Ordinal))
                }),
            ["flock/paid_cohort_exported"] = new(
                "flock",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["format"] = new(true, new HashSet<string>(new[] { "hl7v2", "fhir", "sql", "csv", "ndjson" }, StringComparer.Ordinal))
                }),
            ["flock/paid_automation_run_completed"] = new(
                "flock",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["outcome"] = new(true, new HashSet<string>(new[] { "passed", "warnings", "failed" }, StringComparer.Ordinal))
                }),
            ["loft/paid_actionable_catch_recorded"] = new(
                "loft",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["catchKind"] = new(true, new HashSet<string>(new[] { "conformance", "shape", "code", "drift", "delivery", "availability", "other" }, StringComparer.Ordinal))
                }),
            ["loft/paid_investigation_time_reduction_recorded"] = new(
                "loft",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["reductionBucket"] = new(true, new HashSet<string>(new[] { "under_15m", "15m_to_59m", "1h_to_4h", "over_4h" }, StringComparer.Ordinal))
                }),
            ["migrate/paid_loss_exception_map_quantified"] = new(
                "migrate",
                PaidValueMoment.MomentOfValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["exceptionCountBucket"] = new(true, new HashSet<string>(new[] { "zero", "one_to_nine", "ten_to_99", "hundred_plus" }, StringComparer.Ordinal))
                }),
            ["migrate/paid_reconciliation_evidence_produced"] = new(
                "migrate",
                PaidValueMoment.CompoundedValue,
                new Dictionary<string, PaidValuePropertyDefinition>(StringComparer.Ordinal)
                {
                    ["surface"] = new(true, new HashSet<string>(new[] { "desktop", "bridge", "cli", "mcp", "automation" }, StringComparer.Ordinal)),
                    ["phase"] = new(true, new HashSet<string>(new[] { "assessment", "mapping", "validation", "cutover" }, StringComparer.Ordinal)),
                    ["outcome"] = new(true, new HashSet<string>(new[] { "passed", "warnings", "failed" }, StringComparer.Ordinal))
                })
        };

    /// <summary>
    /// This is an exact key match: "post/paid_regression_caught" returns true, while
    /// "POST/paid_regression_caught" or a name with a trailing space returns false. The egress
    /// treats a true result as the signal to require a GUID distinct id, so a name that misses here
    /// skips that check. A null name throws from the dictionary lookup.
    /// </summary>
    public static bool IsPaidValueEvent(string name) => Events.ContainsKey(name);

    /// <summary>
    /// Follows the usual try pattern. On a miss the method returns false and leaves definition at
    /// its default of null; the null-forgiving operator only silences the nullable warning, so
    /// callers must check the return value before they use definition.
    /// </summary>
    public static bool TryGet(string name, out PaidValueEventDefinition definition)
        => Events.TryGetValue(name, out definition!);
}
