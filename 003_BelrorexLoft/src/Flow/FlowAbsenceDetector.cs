/*
 * Classifies one hour of traffic for a flow against a learned weekly seasonality baseline and
 * turns alertable results into alerts. Evaluate truncates the hour, converts it to the business
 * time zone to pick the seasonality cell, and sums the recent buckets for that hour. It then runs
 * ordered checks: holiday suppression, too few samples, a historically quiet cell, zero volume
 * against a consecutive-empty threshold, and a degraded test. Every branch builds its result
 * through Finding, so silence and cell are reported even when nothing alerts. ToAlert returns null
 * unless the finding is alertable.
 */
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Trends;

namespace Belrorex.Loft.Flow;

public sealed class FlowAbsenceDetector : IFlowAbsenceDetector
{
    private readonly FlowAbsenceRules _rules;
    private readonly IHolidayCalendar _holidays;

    /// <summary>
    /// Both dependencies are optional: a null rules object becomes a default FlowAbsenceRules, and
    /// a null calendar becomes a HolidayCalendar built with null.
    /// </summary>
    public FlowAbsenceDetector(FlowAbsenceRules? rules = null, IHolidayCalendar? holidays = null)
    {
        _rules = rules ?? new FlowAbsenceRules();
        _holidays = holidays ?? new HolidayCalendar(null);
    }

    public FlowFinding Evaluate(
        FlowBaseline baseline,
        IReadOnlyList<FlowHourlyBucket> recentBuckets,
        DateTime evaluatedHourUtc)
    {
        var zone = _rules.ResolveBusinessTimeZone();
        var hour = TruncateToHour(evaluatedHourUtc);
        // The cell is chosen from local business time, while bucket matching below stays in UTC.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(hour, DateTimeKind.Utc), zone);
        var cell = FlowCell.For(local);

        // Several buckets stamped within the same hour are added together, and buckets for any
        // other hour are ignored.
        var observed = recentBuckets
            .Where(b => TruncateToHour(b.Hour) == hour)
            .Sum(b => b.MessagesProcessed);
        // Silence runs to the end of the evaluated hour, not its start. For example, hour 10:00
        // with last seen at 09:15 gives 1h45m. A last-seen time after 11:00 clamps to zero, and a
        // flow never seen gives null.
        var silence = baseline.LastSeenAt is null
            ? (TimeSpan?)null
            : Max(hour.AddHours(1) - baseline.LastSeenAt.Value, TimeSpan.Zero);

        // The holiday check uses the local date and runs before the sample check, so a holiday
        // hour reports suppression even for a cell still learning.
        if (_rules.SuppressOnHolidays && _holidays.IsHoliday(local.Date))
        {
            return Finding(baseline, cell, hour, observed, 0d, 0, 0, silence,
                FlowFindingKind.ExpectedQuiet, FlowExpectation.HolidaySuppressed,
                $"{Describe(baseline.Key)}: {observed} message(s) on a holiday; absence detection suppressed");
        }

        var learned = baseline.Cell(cell);
        // A missing cell and an under-sampled cell are treated alike, with an expected volume of
        // 0.
        if (learned is null || learned.SampleCount < _rules.MinimumCellObservations)
        {
            var samples = learned?.SampleCount ?? 0;
            return Finding(baseline, cell, hour, observed, 0d, samples, 0, silence,
                FlowFindingKind.Learning, FlowExpectation.Learning,
                $"{Describe(baseline.Key)}: learning {cell} ({samples}/{_rules.MinimumCellObservations} weeks observed); no expectation yet");
        }

        // Either a low mean or a low presence ratio is enough to treat the cell as quiet, and then
        // any volume, including zero, is accepted.
        if (learned.Mean <= _rules.QuietCellMeanCeiling || learned.PresenceRatio < _rules.MinimumCellPresenceRatio)
        {
            return Finding(baseline, cell, hour, observed, learned.Mean, learned.SampleCount, 0, silence,
                FlowFindingKind.ExpectedQuiet, FlowExpectation.ExpectedQuiet,
                $"{Describe(baseline.Key)}: {cell} is historically quiet " +
                $"(mean {learned.Mean:F1}/h, present in {learned.NonEmptySampleCount}/{learned.SampleCount} weeks); {observed} message(s) is expected");
        }

        if (observed == 0L)
        {
            // The evaluated hour is empty here, so the count is at least 1 and a threshold of 1
            // alerts on the first empty hour.
            var consecutiveEmpty = CountConsecutiveEmptyBuckets(recentBuckets, hour);
            if (consecutiveEmpty < _rules.ConsecutiveEmptyBucketsToAlert)
            {
                return Finding(baseline, cell, hour, observed, learned.Mean, learned.SampleCount, consecutiveEmpty, silence,
                    FlowFindingKind.Healthy, FlowExpectation.ExpectedActive,
                    $"{Describe(baseline.Key)}: empty hour in {cell}, below the {_rules.ConsecutiveEmptyBucketsToAlert}-hour reporting threshold");
            }

            return Finding(baseline, cell, hour, observed, learned.Mean, learned.SampleCount, consecutiveEmpty, silence,
                FlowFindingKind.Absent, FlowExpectation.ExpectedActive,
                $"{Describe(baseline.Key)}: no messages in {cell}, which normally carries {learned.Mean:F1}/h across {learned.SampleCount} weeks" +
                (consecutiveEmpty > 1 ? $"; {consecutiveEmpty} consecutive empty hours" : string.Empty));
        }

        // Both floors must be undercut. For example, with mean 100, a shortfall ratio of 0.5, a
        // sigma threshold of 2 and a deviation of 10, the floors are 50 and 80. Observed 40 is
        // degraded, but 60 is healthy because it is not below 50.
        var shortfallFloor = learned.Mean * (1d - _rules.DegradedMinimumShortfallRatio);
        var steepFloor = learned.Mean - _rules.DegradedSigmaThreshold * learned.StandardDeviation;
        if (observed < shortfallFloor && observed < steepFloor)
        {
            return Finding(baseline, cell, hour, observed, learned.Mean, learned.SampleCount, 0, silence,
                FlowFindingKind.Degraded, FlowExpectation.ExpectedActive,
                $"{Describe(baseline.Key)}: {observed} message(s) in {cell} against a learned {learned.Mean:F1}/h (sigma {learned.StandardDeviation:F1})");
        }

        return Finding(baseline, cell, hour, observed, learned.Mean, learned.SampleCount, 0, silence,
            FlowFindingKind.Healthy, FlowExpectation.ExpectedActive,
            $"{Describe(baseline.Key)}: {observed} message(s) in {cell} against a learned {learned.Mean:F1}/h");
    }

    public LoftAlert? ToAlert(FlowFinding finding)
    {
        if (!finding.IsAlertable)
        {
            return null;
        }

        var details = new List<string>
        {
            "Interface: " + finding.Key.InterfaceId,
            "Source: " + finding.Key.Source,
            "Standard: " + finding.Key.Standard,
            "Message class: " + finding.Key.MessageClass,
            $"Seasonality cell: {finding.Cell}",
            $"Observed: {finding.ObservedVolume}",
            $"Learned expectation: {finding.ExpectedVolume:F1}/h over {finding.CellSampleCount} weeks",
            $"Evaluated hour: {finding.EvaluatedHour:yyyy-MM-dd HH:00} UTC"
        };
        // A single empty hour is already implied by the observed volume, so only runs longer than
        // one are listed.
        if (finding.ConsecutiveEmptyBuckets > 1)
        {
            details.Add($"Consecutive empty hours: {finding.ConsecutiveEmptyBuckets}");
        }
        if (finding.SilenceDuration is not null)
        {
            details.Add($"Silent for: {finding.SilenceDuration.Value.TotalMinutes:F0} minutes");
        }

        // The alert is stamped at the end of the evaluated hour. Any alertable kind other than
        // Absent is labelled flow-degraded.
        return new LoftAlert
        {
            FilePath = string.Empty,
            Severity = finding.Severity,
            Summary = finding.Summary,
            Timestamp = finding.EvaluatedHour.AddHours(1),
            ErrorCount = 0,
            WarningCount = 1,
            MessageType = finding.Key.MessageClass,
            AlertKind = finding.Kind == FlowFindingKind.Absent ? "flow-absence" : "flow-degraded",
            InterfaceId = finding.Key.InterfaceId,
            Details = details
        };
    }

    /// <summary>
    /// Walks backward hour by hour from the evaluated hour to the earliest bucket hour and stops at
    /// the first hour whose summed volume is positive. Hours with no bucket count as empty. For
    /// example, buckets at 07:00 (5) and 09:00 (0) with an evaluation at 10:00 count 10, 9 and 8,
    /// giving 3. The evaluated hour must already be truncated, or no dictionary key would match it.
    /// </summary>
    private static int CountConsecutiveEmptyBuckets(IReadOnlyList<FlowHourlyBucket> recentBuckets, DateTime evaluatedHour)
    {
        var byHour = recentBuckets
            .GroupBy(b => TruncateToHour(b.Hour))
            .ToDictionary(g => g.Key, g => g.Sum(b => b.MessagesProcessed));
        // With no buckets at all, the floor is the evaluated hour itself, so the loop counts that
        // one hour.
        var floor = byHour.Count > 0 ? byHour.Keys.Min() : evaluatedHour;

        var count = 0;
        for (var hour = evaluatedHour; hour >= floor; hour = hour.AddHours(-1))
        {
            if (byHour.GetValueOrDefault(hour, 0L) > 0L)
            {
                break;
            }
            count++;
        }

        return count;
    }

    private static FlowFinding Finding(
        FlowBaseline baseline,
        FlowCell cell,
        DateTime hour,
        long observed,
        double expected,
        int sampleCount,
        int consecutiveEmpty,
        TimeSpan? silence,
        FlowFindingKind kind,
        FlowExpectation expectation,
        string summary) =>
        new()
        {
            Key = baseline.Key,
            Kind = kind,
            Expectation = expectation,
            EvaluatedHour = hour,
            Cell = cell,
            ObservedVolume = observed,
            ExpectedVolume = expected,
            CellSampleCount = sampleCount,
            ConsecutiveEmptyBuckets = consecutiveEmpty,
            SilenceDuration = silence,
            Summary = summary
        };

    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;

    /// <summary>
    /// Forms the prefix of every summary string built in Evaluate.
    /// </summary>
    private static string Describe(FlowKey key) => $"{key.InterfaceId}/{key.Source} {key.Standard} {key.MessageClass}";

    /// <summary>
    /// Drops minutes and seconds and stamps the result as UTC without converting it, so a
    /// local-kind input keeps its clock values.
    /// </summary>
    private static DateTime TruncateToHour(DateTime value) =>
        new(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);
}
