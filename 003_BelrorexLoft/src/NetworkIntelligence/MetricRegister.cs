/*
 * Holds one MetricRegisterRow per dashboard metric. Each row is a fixed static value built with
 * named arguments: id, label, store, table binding, window, denominator and caveat strings. Pages
 * read a row directly by its field, or walk the All list to render every metric in one fixed
 * order. Nothing is computed at run time. The only dependency between members is static
 * initialization order: the shared caveat array and every row must already be set before All
 * collects them.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.NetworkIntelligence;

// The metric register: the shared contract the dashboard panels are built
// against. The register does not measure anything. Three questions are
// settled here once, so every page gets identical numbers and identical
// caveat labels without re-deriving them:
//   1. the table binding per metric;
//   2. the caveats that exist in the data;
//   3. what the stores do NOT see (hence no uptime tile: the truthful
//      substitute is hours with traffic, R15a).
public static class MetricRegister
{
    // Caveat strings reused verbatim across the cumulative code-distribution
    // tiles (R8 to R10), so no page can drift between private copies.
    private static readonly string[] CodeDistributionCaveats =
    {
        "Occurrences, not messages: a result message carrying ten observations contributes ten.",
        "Counts are cumulative since learning start, not windowed.",
        "A leaf at its distinct-token cap renders the distribution of the "
        + "first codes observed, because late-arriving codes were dropped "
        + "while early ones kept counting.",
    };

    /// <summary>
    /// Throughput has no denominator, so it is a raw count. Its window follows whichever of the
    /// three bucket tables the panel reads. Array.Empty gives an empty caveat list rather than
    /// null, so consumers can iterate Caveats on every row without a null check.
    /// </summary>
    public static readonly MetricRegisterRow R1Throughput = new(
        Id: "R1",
        Label: "Throughput per interface",
        Store: "M: metrics.db",
        Binding: "loft_minute_metrics / loft_hourly_metrics / "
               + "loft_daily_metrics",
        Window: "bucket granularity",
        Denominator: "none (raw count)",
        Caveats: Array.Empty<string>()
    );

    /// <summary>
    /// The rate is errors divided by messages_processed within the same bucket or window sum. For
    /// example, 8 errors over 4,000 messages gives 0.2%. The caveat keeps that figure from being
    /// ranked against a strict-mode source.
    /// </summary>
    public static readonly MetricRegisterRow R2ErrorRate = new(
        Id: "R2",
        Label: "Validation-error rate per interface",
        Store: "M: metrics.db",
        Binding: "loft_hourly_metrics (errors / messages_processed)",
        Window: "per bucket + window sum",
        Denominator: "messages_processed, same window",
        Caveats: new[]
        {
            "The numerator counts what the source's configured validation "
            + "mode flags. A compatibility-mode source at 0.2% and a strict "
            + "source at 4% are not comparable; render the mode label next "
            + "to the rate and never rank interfaces across modes.",
        }
    );

    /// <summary>
    /// Each hour-of-day cell is divided by the days it actually covers. For example, a 03:00 cell
    /// summing 140 messages over 7 observed days renders 20 per day. Below 7 daily buckets the row
    /// falls back to the raw series.
    /// </summary>
    public static readonly MetricRegisterRow R3Diurnal = new(
        Id: "R3",
        Label: "Diurnal volume profile",
        Store: "M: metrics.db",
        Binding: "loft_hourly_metrics grouped by hour-of-day",
        Window: "at least 7 daily buckets",
        Denominator: "days observed per hour-of-day cell",
        Caveats: new[]
        {
            "Renders as a profile only when at least 7 days of history exist "
            + "for the interface; below that it is the raw series, labeled "
            + "as such.",
            "Each hour-of-day cell states how many days back it.",
        }
    );

    /// <summary>
    /// Each type's share is its message_count over the total across types. For example, 300 of
    /// 1,200 gives 25%. Both counts run from learning start, so the share never reflects a recent
    /// window.
    /// </summary>
    public static readonly MetricRegisterRow R4MessageMix = new(
        Id: "R4",
        Label: "Message-mix, cumulative share",
        Store: "F: intelligence.db",
        Binding: "loft_field_shape_buckets.message_count",
        Window: "since learning start",
        Denominator: "total message_count across types",
        Caveats: new[]
        {
            "Cumulative since learning start, not windowed. A mix shift last "
            + "night and one three weeks ago look identical. Never label "
            + "this a trend.",
        }
    );

    /// <summary>
    /// Draws on two stores: shape first_seen timestamps from F and deviation alerts from M. It
    /// normalizes by messages in the query window taken from the M buckets.
    /// </summary>
    public static readonly MetricRegisterRow R6DriftTimeline = new(
        Id: "R6",
        Label: "Drift timeline per interface",
        Store: "F: intelligence.db + M: metrics.db",
        Binding: "loft_field_shapes (first_seen) + loft_alerts "
               + "(alert_kind = 'deviation')",
        Window: "query window",
        Denominator: "messages in window (M buckets)",
        Caveats: new[]
        {
            "At-cap leaves are blind to new tokens; those leaves read "
            + "\"high-cardinality: drift detection muted\", never "
            + "\"no drift\".",
            "A token with a low occurrence count against a large bucket "
            + "message_count is an appearance, not an established shape; "
            + "the occurrence count renders with each entry.",
        }
    );

    /// <summary>
    /// Counts only kind 'P' shapes whose first_seen falls in the window, over messages_processed
    /// for that window. For example, 3 new patterns across 30,000 messages is one per 10,000.
    /// </summary>
    public static readonly MetricRegisterRow R7NewPatternRate = new(
        Id: "R7",
        Label: "New-pattern rate (shape stability)",
        Store: "F: intelligence.db + M: metrics.db",
        Binding: "loft_field_shapes (kind 'P', first_seen in window)",
        Window: "query window",
        Denominator: "messages_processed, same window",
        Caveats: new[]
        {
            "P-lane only: value-lane token novelty is expected on "
            + "identifier-ish fields and would drown the signal.",
            "At-cap leaves are muted, as in the drift timeline.",
        }
    );

    /// <summary>
    /// R8 to R10 are all given the same CodeDistributionCaveats array. That field sits above these
    /// rows because static initializers run in textual order. Declared below them, it would still
    /// be null when the rows are built.
    /// </summary>
    public static readonly MetricRegisterRow R8ObservationCodes = new(
        Id: "R8",
        Label: "Top-N observation codes (OBX-3)",
        Store: "F: intelligence.db",
        Binding: "loft_field_shapes (field_path 'OBX.3.1', kind 'V')",
        Window: "cumulative",
        Denominator: "sum of occurrence_count on the leaf (occurrences, not "
                   + "messages)",
        Caveats: CodeDistributionCaveats
    );

    /// <summary>
    /// Same shape as R8. Only the bound field_path differs.
    /// </summary>
    public static readonly MetricRegisterRow R9MedicationCodes = new(
        Id: "R9",
        Label: "Medication-code distribution (RXE-2)",
        Store: "F: intelligence.db",
        Binding: "loft_field_shapes (field_path 'RXE.2.1', kind 'V')",
        Window: "cumulative",
        Denominator: "sum of occurrence_count on the leaf (occurrences, not "
                   + "messages)",
        Caveats: CodeDistributionCaveats
    );

    /// <summary>
    /// Same shape as R8. Only the bound field_path differs.
    /// </summary>
    public static readonly MetricRegisterRow R10DiagnosisCodes = new(
        Id: "R10",
        Label: "Diagnosis-code frequencies (DG1-3)",
        Store: "F: intelligence.db",
        Binding: "loft_field_shapes (field_path 'DG1.3.1', kind 'V')",
        Window: "cumulative",
        Denominator: "sum of occurrence_count on the leaf (occurrences, not "
                   + "messages)",
        Caveats: CodeDistributionCaveats
    );

    /// <summary>
    /// The messages-in-window denominator applies only when an alert count is rendered as a rate.
    /// Plain history renders are counts per interface and kind.
    /// </summary>
    public static readonly MetricRegisterRow R11AlertHistory = new(
        Id: "R11",
        Label: "Alert history per interface x kind",
        Store: "M: metrics.db",
        Binding: "loft_alerts",
        Window: "query window",
        Denominator: "messages in window, for rate renders",
        Caveats: Array.Empty<string>()
    );

    /// <summary>
    /// The coverage figure in the caveat follows from the LRU size. 5,000 entries at 2 messages per
    /// second span 2,500 seconds, about 41.7 minutes. Duplicates spaced further apart than that are
    /// missed.
    /// </summary>
    public static readonly MetricRegisterRow R12DuplicateEpisodes = new(
        Id: "R12",
        Label: "Duplicate-delivery episodes",
        Store: "M: metrics.db",
        Binding: "loft_alerts (alert_kind = 'duplicate-delivery')",
        Window: "query window",
        Denominator: "episodes (never a duplicate rate)",
        Caveats: new[]
        {
            "Episode-latched detections bounded by a 5,000-entry "
            + "per-interface LRU (~40 minutes at 2 msg/s). The honest label "
            + "is \"duplicate episodes detected\": duplicates beyond the "
            + "window are undetected, so the number must not imply "
            + "feed-wide coverage.",
        }
    );

    /// <summary>
    /// Counted as episodes, not as a share of messages. The label stays scoped to the single
    /// order-to-result linkage the caveat names.
    /// </summary>
    public static readonly MetricRegisterRow R13SequenceEpisodes = new(
        Id: "R13",
        Label: "Sequence-violation episodes",
        Store: "M: metrics.db",
        Binding: "loft_alerts (alert_kind = 'sequence-violation')",
        Window: "query window",
        Denominator: "episodes",
        Caveats: new[]
        {
            "Detection is opt-in (track_order_linkage) and covers exactly "
            + "one linkage: a result whose placer was never seen in a prior "
            + "order, within the placer LRU. The label is "
            + "\"order-linkage violations detected\", scoped to that "
            + "linkage.",
        }
    );

    /// <summary>
    /// Counted as episodes across the dead-interface alert kinds, with no caveats attached.
    /// </summary>
    public static readonly MetricRegisterRow R14DeadInterfaceEpisodes = new(
        Id: "R14",
        Label: "Dead-interface / silence episodes",
        Store: "M: metrics.db",
        Binding: "loft_alerts (dead-interface kinds)",
        Window: "query window",
        Denominator: "episodes",
        Caveats: Array.Empty<string>()
    );

    /// <summary>
    /// The value is hours whose messages_processed is above zero, over hours in the window. For
    /// example, 30 such hours in a 48-hour window reads 30 of 48. This row stands in for an uptime
    /// tile.
    /// </summary>
    public static readonly MetricRegisterRow R15aHoursWithTraffic = new(
        Id: "R15a",
        Label: "Hours with traffic",
        Store: "M: metrics.db",
        Binding: "loft_hourly_metrics (messages_processed > 0)",
        Window: "query window",
        Denominator: "hours in window",
        Caveats: new[]
        {
            "Hours with traffic is not uptime. The stores observe message "
            + "arrival, not remote availability: a quiet-but-healthy "
            + "overnight sender and a dead link are indistinguishable in "
            + "this data.",
        }
    );

    /// <summary>
    /// All must stay below every row field. Static initializers run top to bottom, so moving it
    /// earlier would fill the list with nulls. Its order is the order consumers iterate, R1 through
    /// R15a, fourteen rows.
    /// </summary>
    public static IReadOnlyList<MetricRegisterRow> All { get; } = new[]
    {
        R1Throughput,
        R2ErrorRate,
        R3Diurnal,
        R4MessageMix,
        R6DriftTimeline,
        R7NewPatternRate,
        R8ObservationCodes,
        R9MedicationCodes,
        R10DiagnosisCodes,
        R11AlertHistory,
        R12DuplicateEpisodes,
        R13SequenceEpisodes,
        R14DeadInterfaceEpisodes,
        R15aHoursWithTraffic,
    };
}
