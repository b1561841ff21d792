namespace Belrorex.Loft.Acceptance;

/// <summary>
/// One hourly rollup row for the (<c>AcceptanceKey</c>, <c>Hour</c>) bucket —
/// plain value types only, so the data store laundering invariant holds.
/// Every aggregate a read consumer evaluates — the rejection rate and its
/// denominators, the unacknowledged rate, the mean acknowledgement latency —
/// is CARRIED by the bucket, not derived at query time. The five
/// outcome counters sum to <see cref="Answered"/>; <see cref="Unacknowledged"/>
/// is DISPATCHES that drew no classifiable answer and is value-disjoint from
/// the five outcomes.
/// </summary>
public sealed record AcceptanceHourlyBucket
{
    /// <summary>
    /// Together with Hour this identifies the bucket. The rates are computed from the stored
    /// counters and are never stored themselves. Unclassified counts toward Answered but not toward
    /// NotAccepted, so it lowers the rejection rate without counting as a rejection. Example:
    /// Accepted 90, AcceptedWithWarning 5, PartiallyAccepted 2, Errored 1, Rejected 2 and
    /// Unclassified 0 give Answered 100, NotAccepted 5 and RejectionRate 0.05. Unacknowledged is
    /// outside Answered and is divided by Dispatched instead, so Dispatched 120 with Unacknowledged
    /// 12 gives UnacknowledgedRate 0.1. A zero denominator makes either rate 0.0, which looks the
    /// same as a true zero, so check Answered or Dispatched before reading a rate. MeanLatencyMs
    /// instead returns null when there are no samples, and AckLatencyTotalMs 4500 over
    /// AckLatencyCount 30 gives 150.
    /// </summary>
    public required AcceptanceKey Key { get; init; }

    /// <summary>
    /// The UTC hour the bucket covers.
    /// </summary>
    public required DateTime Hour { get; init; }

    /// <summary>
    /// Dispatch attempts that produced a receipt in this hour.
    /// </summary>
    public long Dispatched { get; init; }

    /// <summary>
    /// Remittances answered with an acceptance the counterparty holds without
    /// qualification.
    /// </summary>
    public long Accepted { get; init; }

    /// <summary>
    /// Remittances answered with an acceptance that carries a warning the
    /// sender is expected to act on.
    /// </summary>
    public long AcceptedWithWarning { get; init; }

    /// <summary>
    /// Remittances answered with an acceptance covering only part of the
    /// instruction. This is a NON-ACCEPTED outcome.
    /// </summary>
    public long PartiallyAccepted { get; init; }

    /// <summary>
    /// Remittances answered with a rejection stating no one-off problem —
    /// the remittance itself cannot be processed. A NON-ACCEPTED outcome.
    /// </summary>
    public long Errored { get; init; }

    /// <summary>
    /// Remittances answered with a rejection stating a one-off problem with
    /// this specific document. A NON-ACCEPTED outcome.
    /// </summary>
    public long Rejected { get; init; }

    /// <summary>
    /// Remittances whose answer parsed as the acceptance-relevant kind but
    /// whose acknowledgement code the profile contract does not name.
    /// </summary>
    public long Unclassified { get; init; }

    /// <summary>
    /// Dispatches that produced a receipt but drew no classifiable answer,
    /// OR a schema-invalid answer, recorded visibly. Value
    /// disjoint from the five outcomes; NOT a rejection. On an EBICS band this
    /// is the 3-State Handshake's sent-but-unknown count (Decision DXV, §1), a
    /// parallel reading of the same per-protocol source the handshake reports;
    /// the 3-State shape is composed in the presentation layer with
    /// <c>SendOutcome.Successful</c>/<c>SendOutcome.Failed</c>, because Loft
    /// references neither Belrorex.EBICS nor Belrorex.FileBased (Decision EONB,
    /// Layering N.1). Field name unchanged additively minor.
    /// </summary>
    public long Unacknowledged { get; init; }

    /// <summary>
    /// The rolled-up acknowledgement-latency sample count.
    /// </summary>
    public long AckLatencyCount { get; init; }

    /// <summary>
    /// The rolled-up acknowledgement-latency total, in milliseconds — the
    /// time from a dispatch to the answer it drew.
    /// </summary>
    public long AckLatencyTotalMs { get; init; }

    /// <summary>
    /// The rolled-up acknowledgement-latency maximum, in milliseconds.
    /// </summary>
    public long AckLatencyMaxMs { get; init; }

    /// <summary>
    /// Remittances that drew an answer: <see cref="Accepted"/> +
    /// <see cref="AcceptedWithWarning"/> + <see cref="PartiallyAccepted"/> +
    /// <see cref="Errored"/> + <see cref="Rejected"/> + <see cref="Unclassified"/>.
    /// </summary>
    public long Answered => Accepted + AcceptedWithWarning + PartiallyAccepted + Errored + Rejected + Unclassified;

    /// <summary>
    /// The non-accepted outcomes: <see cref="Errored"/> + <see cref="Rejected"/> +
    /// <see cref="PartiallyAccepted"/>.
    /// </summary>
    public long NotAccepted => Errored + Rejected + PartiallyAccepted;

    /// <summary>
    /// The rejection rate: <see cref="NotAccepted"/> / <see cref="Answered"/>.
    /// Zero when nothing was answered — the denominator is carried.
    /// </summary>
    public double RejectionRate => Answered > 0

        ? (double)NotAccepted / Answered
        : 0.0;

    /// <summary>
    /// The unacknowledged rate: <see cref="Unacknowledged"/> / <see cref="Dispatched"/>.
    /// Zero when nothing was dispatched.
    /// </summary>
    public double UnacknowledgedRate => Dispatched > 0

        ? (double)Unacknowledged / Dispatched
        : 0.0;

    /// <summary>
    /// The mean acknowledgement latency, in milliseconds, or <c>null</c> when
    /// the bucket carries no latency sample.
    /// </summary>
    public double? MeanLatencyMs => AckLatencyCount > 0

        ? (double)AckLatencyTotalMs / AckLatencyCount
        : null;
}

/// <summary>
/// One hourly reason-census row for the (<c>AcceptanceKey</c>, <c>Hour</c>,
/// acknowledgement code) composite key — plain value types only. Reason
/// FIDELITY: a parsed acknowledgement's typed code is laundered into its own
/// column, and the bounded verbatim reason text into a sibling census, neither
/// folded into the bucket's five counters.
/// </summary>
public sealed record AcceptanceReasonCount
{
    /// <summary>
    /// Key, Hour and ReasonCode together identify a row, so each hour holds at most one row per
    /// acknowledgement code. Count is required, so a row never carries an implied zero. Record
    /// equality compares Count as well, so two rows for the same composite key with different
    /// counts are not equal.
    /// </summary>
    public required AcceptanceKey Key { get; init; }

    /// <summary>
    /// The UTC hour the reason census covers.
    /// </summary>
    public required DateTime Hour { get; init; }

    /// <summary>
    /// The parsed, closed acknowledgement code as its wire value
    /// (<c>GenericErrorCode.ToWireValue()</c>), laundered into its own column.
    /// </summary>
    public required string ReasonCode { get; init; }

    /// <summary>
    /// How many answers in the hour carried this acknowledgement code.
    /// </summary>
    public required long Count { get; init; }
}

/// <summary>
/// A pending (in-hand) dispatch the sweep re-credits as Unacknowledged once it
/// has been quiet past the horizon — plain value types only, correlation reason
/// text excluded.
/// </summary>
public sealed record AcceptancePending
{
    /// <summary>
    /// Key and CorrelationId together identify the dispatch still awaiting an answer. The sweep
    /// compares DispatchedAt against its horizon, so all three members are required and none falls
    /// back to a default.
    /// </summary>
    public required AcceptanceKey Key { get; init; }

    /// <summary>
    /// The receipt's correlation reference — the join to the transmission
    /// attempt.
    /// </summary>
    public required string CorrelationId { get; init; }

    /// <summary>
    /// When the dispatch produced its receipt (UTC).
    /// </summary>
    public required DateTime DispatchedAt { get; init; }
}

/// <summary>
/// A series key's quietness marker the sweep reads against the horizon —
/// plain value types only.
/// </summary>
public sealed record AcceptanceLastSeen
{
    /// <summary>
    /// This holds one quietness marker per series key, and LastSeenAt is the only value compared
    /// against the horizon. TotalDispatched is not required and defaults to 0 when it is not set.
    /// </summary>
    public required AcceptanceKey Key { get; init; }

    /// <summary>
    /// The Loft-side UTC moment a receipt for this series key last landed.
    /// </summary>
    public required DateTime LastSeenAt { get; init; }

    /// <summary>
    /// Lifetime dispatch count — parked, never read or rolled up in v2.0.
    /// </summary>
    public long TotalDispatched { get; init; }
}

/// <summary>
/// A per-consumer census snapshot the rollup consumer publishes so the read
/// surface can report a ceiling-overflow marker without owning the count.
/// Plain value types only — no profile type in the shape.
/// </summary>
public sealed record AcceptanceSeriesCensus
{
    /// <summary>
    /// The count of known series keys currently stored.
    /// </summary>
    public required int SeriesCount { get; init; }

    /// <summary>
    /// The standards-aware series ceiling the store was constructed with.
    /// </summary>
    public required int SeriesBudget { get; init; }

    /// <summary>
    /// The count of known series keys per standard — the honest per-standard
    /// count, so "every protocol" is something checkable rather than an
    /// assertion.
    /// </summary>
    public IReadOnlyDictionary<string, int> SeriesByStandard { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// The count of pending (in-hand) dispatch records.
    /// </summary>
    public long PendingCount { get; init; }

    /// <summary>
    /// The count of hourly rollup rows.
    /// </summary>
    public long HourlyRowCount { get; init; }

    /// <summary>
    /// The count of per-hour reason-census rows.
    /// </summary>
    public long ReasonRowCount { get; init; }

    /// <summary>
    /// The count of receipts still in the bounded replay ring.
    /// </summary>
    public long ReceiptCount { get; init; }

    /// <summary>
    /// The bounded replay ring's retention budget.
    /// </summary>
    public int ReceiptBudget { get; init; }

    /// <summary>
    /// True when <see cref="SeriesCount"/> has reached
    /// <see cref="SeriesBudget"/> — the fold is discarding
    /// never-before-seen series until old keys are pruned or the ceiling is
    /// raised by config and the process re-armed. The read surface
    /// reads this so the ceiling is never a silence.
    /// </summary>
    public bool AtBudget => SeriesCount >= SeriesBudget;
}
