using System.Diagnostics.CodeAnalysis;

namespace Belrorex.Loft.Flow;

/// <summary>
/// One cell of a learned baseline: the weekday-stratified summary for a single
/// <c>(device, flow_name)</c> at a single weekday + hour. Built from the last 12 weeks of
/// <c>flow_bins_1h</c> by the caller — see <c>Docs/Designs/flow.md</c> §4.
///
/// <b>A cell's identity is the whole <c>(device, flow, weekday, hour)</c> tuple</b>, and that is
/// why the owning <see cref="FlowBaseline"/> is keyed on <see cref="FlowKey"/>: the flow it was
/// measured on is <i>part of the answer</i>, and <c>Cell(FlowCell.For(...))</c> is only the cell of
/// the baseline it is asked on. Asking the wrong baseline for a cell finds nothing, and a missing
/// cell learns.
///
/// The baseline is a <b>distribution, not a number</b>: §3 and §4 treat "3,602 one-hour bins in 34
/// days" as a polling artefact, not a count, and a single mean is exactly what that trap is made of.
/// <see cref="SampleCount"/> and <see cref="NonEmptySampleCount"/> are kept separate because §4 item
/// 2's test is about the <i>presence</i> of flows in a cell, not their mean — "node_exporter scrapes
/// every 15 s and the green dashboard page polls NOW()-24h" is why.
/// </summary>
/// <param name="Cell">The weekday+hour this summary covers — the primary sort/lookup key (§4).</param>
/// <param name="Mean">Sample mean of the per-bin flow count across the observed weeks.</param>
/// <param name="StandardDeviation">Sample standard deviation of the per-bin flow count across the observed weeks.</param>
/// <param name="SampleCount">Number of 1 h bins that fell in this weekday+hour cell across the baseline window.</param>
/// <param name="NonEmptySampleCount">How many of <paramref name="SampleCount"/> bins had <c>flow_count &gt; 0</c> — "this cell is normally non-empty".</param>
public sealed record FlowCellBaseline(
    FlowCell Cell,
    double Mean,
    double StandardDeviation,
    int SampleCount,
    int NonEmptySampleCount)
{
    /// <summary>
    /// The fraction of this cell's bins that carried any flow. This is the ratio <a href="../Designs/flow.md">§4 item 2</a>
    /// calls a blip filter — and is expressly <b>not</b> a measure of how regular the flow is.
    /// </summary>
    public double PresenceRatio => SampleCount > 0 ? (double)NonEmptySampleCount / SampleCount : 0.0;
}

/// <summary>
/// The learned baseline for one FlowKey holds at most 7 × 24 = 168 cells, one per weekday and hour.
/// FlowCell is a record struct, so a lookup built with FlowCell.For matches any stored key with the
/// same Day and Hour. A cell that was never learned comes back from Cell as null rather than
/// throwing. Key, Cells and ObservedDays are required, so every baseline names its series. An empty
/// Cells with ObservedDays zero is the no-history shape, and LastSeenAt may stay null. Record
/// equality compares Cells by reference, so two baselines with identical contents held in different
/// dictionaries are not equal.
/// </summary>
public sealed record FlowBaseline
{
    /// <summary>
    /// The series this baseline was measured on. Required, and the reason <see cref="Cell"/> is a
    /// method rather than an index: a baseline that shared a <c>FlowCell</c> between flows would
    /// carry <c>Mean</c> and <c>StandardDeviation</c> correctly and hand a quiet flow its busy
    /// neighbour's normal — nothing is wrong inside the record, and the finding is false.
    /// </summary>
    public required FlowKey Key { get; init; }

    /// <summary>
    /// The summary for each reachable weekday+hour cell: 7 × 24 max. Empty when
    /// <see cref="ObservedDays"/> is zero, and short when the baseline has not accumulated a full
    /// week of history yet — which is the "learning" state the detector mutes.
    /// </summary>
    public required IReadOnlyDictionary<FlowCell, FlowCellBaseline> Cells { get; init; }

    /// <summary>Distinct local-calendar days with at least one non-suppressed observation. Zero means "no history".</summary>
    public required int ObservedDays { get; init; }

    /// <summary>The latest <c>flow_bins_1h.day</c> in the learning window, or null for the empty baseline.</summary>
    public DateTime? LastSeenAt { get; init; }

    /// <summary>
    /// The baseline summary for <paramref name="cell"/>, or null when the baseline has no history
    /// for it. A cell with no observations is the <b>"no training data"</b> case of §4 item 1, not
    /// absence: silence is reserved for cells that have been observed and were empty (rule 2 and
    /// rule 4).
    /// </summary>
    public FlowCellBaseline? Cell(FlowCell cell) =>
        Cells.GetValueOrDefault(cell);
}
