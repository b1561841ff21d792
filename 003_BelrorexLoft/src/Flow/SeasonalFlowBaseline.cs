using Belrorex.Loft.Trends;

namespace Belrorex.Loft.Flow;

/// <summary>
/// Builds a per-cell baseline out of up to <see cref="MaxLearningHours"/> of hour-resolution
/// totals, excluding holidays: at day-of-week/hour-of-day granularity a single unexcluded
/// holiday is not a rounding error, it is a whole populated mean.
/// 
/// Learning happens strictly from the past. <see cref="Learn"/> never reads a bucket at
/// or after the hour of <c>learnThroughUtc</c>, which keeps the hour currently being
/// evaluated out of its own baseline.
/// </summary>
public sealed class SeasonalFlowBaseline(IHolidayCalendar holidays, FlowAbsenceRules? rules = null)
    : ISeasonalFlowBaseline
{
    /// <summary>Hard ceiling on how far back any baseline reaches, in hours (366 days).</summary>
    public const int MaxLearningHours = 366 * 24;

    private readonly FlowAbsenceRules _rules = rules ?? new FlowAbsenceRules();

    public FlowBaseline Learn(
        FlowKey key,
        IReadOnlyList<FlowHourlyBucket> history,
        DateTime learnThroughUtc,
        DateTime? lastSeenAt)
    {
        var zone = _rules.ResolveBusinessTimeZone();
        var horizon = TruncateToHour(learnThroughUtc);

        var totals = new Dictionary<DateTime, long>();
        foreach (var bucket in history)
        {
            var at = TruncateToHour(bucket.Hour);
            // The horizon hour and anything later are excluded, so the hour being evaluated is
            // never part of its own baseline.
            if (at >= horizon)
                continue;
            // Several buckets for the same hour are summed into one observation.
            totals[at] = totals.GetValueOrDefault(at) + bucket.MessagesProcessed;
        }

        if (totals.Count == 0)
        {
            return new FlowBaseline
            {
                Key = key,
                Cells = new Dictionary<FlowCell, FlowCellBaseline>(),
                ObservedDays = 0,
                LastSeenAt = lastSeenAt
            };
        }

        var earliest = totals.Keys.Min();
        // Limits the look-back to a year. With history starting 400 days back, the walk begins
        // 8784 hours before the horizon.
        var cappedEarliest = (int)Math.Ceiling((horizon - earliest).TotalHours) > MaxLearningHours
            ? horizon.AddHours(-MaxLearningHours)
            : earliest;

        var accumulators = new Dictionary<FlowCell, CellAccumulator>();
        var observedDates = new HashSet<DateTime>();
        // Every hour in range is visited, including hours with no bucket, which enter as zero.
        for (var at = cappedEarliest; at < horizon; at = at.AddHours(1))
        {
            var localBusinessTime = ToBusinessTime(at, zone);
            // The holiday test uses the business-local date, not the UTC date.
            if (holidays.IsHoliday(localBusinessTime.Date))
                continue;

            var value = totals.GetValueOrDefault(at);
            var cell = FlowCell.For(localBusinessTime);
            if (!accumulators.TryGetValue(cell, out var accumulator))
            {
                accumulator = new CellAccumulator();
                accumulators[cell] = accumulator;
            }
            accumulator.Add(value);
            // Counts distinct non-holiday local dates that contributed at least one hour.
            observedDates.Add(localBusinessTime.Date);
        }

        var cells = accumulators.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToBaseline(pair.Key));

        return new FlowBaseline
        {
            Key = key,
            Cells = cells,
            ObservedDays = observedDates.Count,
            LastSeenAt = lastSeenAt
        };
    }

    private static DateTime ToBusinessTime(DateTime utcHour, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcHour, DateTimeKind.Utc), zone);

    private static DateTime TruncateToHour(DateTime value)
        => new(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Count, non-empty count and running mean/variance over the hours of one cell.
    /// 
    /// <para><b>Zero-filled hours still count as observations.</b> They are deliberately
    /// never skipped: silence is as real a signal here as traffic.</para>
    /// </summary>
    private sealed class CellAccumulator
    {
        private double _mean;
        private double _m2;

        public int Count { get; private set; }
        public int NonEmptyCount { get; private set; }

        public void Add(long value)
        {
            Count++;
            if (value > 0)
                NonEmptyCount++;

            // This is Welford's update. The delta uses the old mean, and the second factor uses
            // the updated mean. For 2 then 4, the mean is 3 and m2 is 2.
            var delta = value - _mean;
            _mean += delta / Count;
            _m2 += delta * (value - _mean);
        }

        public FlowCellBaseline ToBaseline(FlowCell cell)
        {
            // Uses sample variance, so 2 and 4 give √2 ≈ 1.41. A single observation yields 0.
            var standardDeviation = Count > 1 ? Math.Sqrt(_m2 / (Count - 1)) : 0;
            return new FlowCellBaseline(cell, _mean, standardDeviation, Count, NonEmptyCount);
        }
    }
}
