using System;
using System.Collections.Generic;
using System.Globalization;
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Acceptance
{
    /// <summary>
    /// Learns an acceptance baseline per <see cref="AcceptanceKey"/> and judges one
    /// evaluated hour against it. Pure: it reads buckets the store produced and writes
    /// nothing, so the learning and the judgement are both verifiable by construction.
    ///
    /// Every branch here is a rule a named test pins. In particular a key that has never
    /// been answered, or a baseline still inside its learning window, is judged
    /// <see cref="AcceptanceFindingKind.NoTraffic"/> or <see cref="AcceptanceFindingKind.Learning"/>
    /// and never escalates — silence and a cold start are not an incident.
    /// </summary>
    public sealed class AcceptanceEvaluator : IAcceptanceEvaluator
    {
        private readonly AcceptanceRules _rules;

        /// <summary>
        /// Omitting the rules uses the default AcceptanceRules, so every threshold below always has
        /// a value.
        /// </summary>
        public AcceptanceEvaluator(AcceptanceRules? rules = null)
        {
            _rules = rules ?? new AcceptanceRules();
        }

        public AcceptanceFinding Evaluate(
            AcceptanceBaseline baseline,
            AcceptanceHourlyBucket? evaluatedBucket,
            DateTime evaluatedHourUtc,
            string? topReasonCode = null)
        {
            // Any time inside the hour maps to the hour's start, and the result is always marked
            // UTC whatever Kind the input had. For example, 14:37:12 becomes 14:00:00 UTC.
            var hour = TruncateToHour(evaluatedHourUtc);
            // A missing bucket becomes an empty bucket for the same key and hour, so it takes the
            // NoTraffic branch below rather than needing its own null handling.
            var bucket = evaluatedBucket ?? new AcceptanceHourlyBucket { Key = baseline.Key, Hour = hour };
            var describe = Describe(baseline.Key);

            // Nothing dispatched and nothing answered: there is nothing to judge.
            if (bucket.Dispatched == 0 && bucket.Answered == 0)
            {
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.NoTraffic,
                    $"{describe}: nothing resolved in this hour");
            }

            // The dominant unhealthy state. Dispatch with no acknowledgement is a person
            // who believes a delivery has happened when it has not.
            if (bucket.Unacknowledged >= _rules.MinimumUnacknowledgedToAlert
                && bucket.UnacknowledgedRate >= _rules.UnacknowledgedRatioThreshold)
            {
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.AcknowledgementAbsent,
                    $"{describe}: {bucket.Unacknowledged} of {bucket.Dispatched} dispatch(es) went unanswered past the " +
                    $"{_rules.AcknowledgementDeadline.TotalMinutes:F0}-minute deadline " +
                    $"({Percent(bucket.UnacknowledgedRate)})");
            }

            // The rejection and latency checks need an established baseline; otherwise
            // an exchange that went wrong *before* learning finished would itself be
            // learned as normal.
            if (!baseline.HasRejectionBaseline(_rules))
            {
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.Learning,
                    $"{describe}: learning acceptance ({baseline.AnsweredHours}/{_rules.MinimumBaselineHours} answered " +
                    "hours observed); no expectation yet");
            }

            // Tested first on purpose: a hour with no answered exchange never touches the
            // rejection rate, so it cannot be mistaken for a rejection spike.
            if (bucket.AckLatencyCount >= _rules.MinimumLatencySamples
                && baseline.HasLatencyBaseline(_rules)
                && bucket.MeanLatencyMs is double meanLatencyMs
                && meanLatencyMs >= _rules.MinimumAlertableLatency.TotalMilliseconds
                && meanLatencyMs > baseline.MeanLatencyMs + _rules.LatencySigmaThreshold * baseline.LatencyStdDevMs
                && !(bucket.Answered >= _rules.MinimumAnsweredForRateAlert
                    && bucket.RejectionRate >= _rules.MinimumAlertableRejectionRate
                    && bucket.RejectionRate > RejectionCeiling(baseline)))
            {
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.AcknowledgementSlow,
                    $"{describe}: mean acknowledgement latency {Seconds(meanLatencyMs)} against a learned " +
                    $"{Seconds(baseline.MeanLatencyMs)} over {baseline.LatencyHours} hours");
            }

            // The rate must reach the absolute minimum and also strictly exceed the learned
            // ceiling, and the hour needs enough answers for the rate to mean anything.
            if (bucket.Answered >= _rules.MinimumAnsweredForRateAlert
                && bucket.RejectionRate >= _rules.MinimumAlertableRejectionRate
                && bucket.RejectionRate > RejectionCeiling(baseline))
            {
                // The most frequent reason is appended only when the caller supplied one, so the
                // summary never ends with an empty reason.
                var reason = topReasonCode == null ? string.Empty : $", most often {topReasonCode}";
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.RejectionSpike,
                    $"{describe}: {bucket.NotAccepted} of {bucket.Answered} answered exchange(s) not accepted " +
                    $"({Percent(bucket.RejectionRate)}) against a learned {Percent(baseline.MeanRejectionRate)} " +
                    $"over {baseline.AnsweredHours} hours{reason}");
            }

            // Unclassified work: exchanges were answered but the reply text carried no
            // recognizable outcome token. Acceptance health cannot be resolved without
            // classification, so the hour is Healthy but the summary must reflect
            // that the evaluation was incomplete — otherwise the operator sees
            // "Healthy" for hours where too many acknowledgements were unreadable.
            if (bucket.Unclassified > 0)
            {
                return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.IncompleteEvidence,
                    $"{describe}: {bucket.Unclassified} of {bucket.Answered} answers are unclassified; " +
                    "acceptance health is unresolved");
            }

            return Finding(baseline, bucket, hour, topReasonCode, AcceptanceFindingKind.Healthy,
                $"{describe}: {bucket.Answered} answered, {Percent(bucket.RejectionRate)} not accepted against a " +
                $"learned {Percent(baseline.MeanRejectionRate)}");
        }

        /// <summary>
        /// Returns null for findings that are not alertable. Which kinds are alertable is decided
        /// by the finding itself, not here.
        /// </summary>
        public LoftAlert? ToAlert(AcceptanceFinding finding)
        {
            if (!finding.IsAlertable)
            {
                return null;
            }

            var details = new List<string>
            {
                "Interface: " + finding.Key.InterfaceId,
                "Partner: " + finding.Key.Partner,
                "Standard: " + finding.Key.Standard,
                "Message class: " + finding.Key.MessageClass,
                $"Dispatched: {finding.Dispatched}",
                $"Answered: {finding.Answered}",
                $"Not accepted: {finding.NotAccepted} (errored {finding.Errored}, rejected {finding.Rejected})",
                $"Unanswered: {finding.Unacknowledged}",
                $"Evaluated hour: {finding.EvaluatedHour:yyyy-MM-dd HH:00} UTC"
            };

            // Observed and learned rejection rates are listed only for a rejection spike. Latency
            // lines depend only on which values are present, whatever the kind.
            if (finding.Kind == AcceptanceFindingKind.RejectionSpike)
            {
                details.Add("Observed rejection rate: " + Percent(finding.ObservedRejectionRate));
                details.Add($"Learned rejection rate: {Percent(finding.BaselineRejectionRate)} over {finding.BaselineHours} hours");
            }

            if (finding.ObservedLatencyMs is double observedLatencyMs)
            {
                details.Add("Mean acknowledgement latency: " + Seconds(observedLatencyMs));
            }

            if (finding.BaselineLatencyMs is double baselineLatencyMs)
            {
                details.Add("Learned acknowledgement latency: " + Seconds(baselineLatencyMs));
            }

            if (finding.TopReasonCode != null)
            {
                details.Add("Most frequent reason: " + finding.TopReasonCode);
            }

            return new LoftAlert
            {
                FilePath = string.Empty,
                Severity = finding.Severity,
                Summary = finding.Summary,
                // Stamped at the close of the hour: the moment the data was complete
                // enough to judge, and the earliest a person could act on the finding.
                Timestamp = finding.EvaluatedHour.AddHours(1),
                ErrorCount = 0,
                WarningCount = 1,
                MessageType = finding.Key.MessageClass,
                AlertKind = finding.AlertKind,
                InterfaceId = finding.Key.InterfaceId,
                Details = details
            };
        }

        /// <summary>
        /// The highest rejection rate still considered normal for a key: its own mean
        /// plus whichever is larger of a few sigmas and an absolute rise floor. At a
        /// minute with a dozen answered exchanges a single rejection already exceeds two
        /// sigmas, so only the floor keeps an idle key quiet.
        /// </summary>
        private double RejectionCeiling(AcceptanceBaseline baseline)
        {
            // Both sigma and floor are added to the key's own mean, so a key with a high learned
            // rate gets a higher ceiling. For example, a mean of 0.02, a standard deviation of
            // 0.01 and 3 sigmas give 0.03; with a 0.05 floor, the ceiling is 0.02 + 0.05 = 0.07.
            return baseline.MeanRejectionRate
                + Math.Max(_rules.RejectionSigmaThreshold * baseline.RejectionRateStdDev, _rules.MinimumRejectionRateRise);
        }

        private AcceptanceFinding Finding(
            AcceptanceBaseline baseline,
            AcceptanceHourlyBucket bucket,
            DateTime hour,
            string? topReasonCode,
            AcceptanceFindingKind kind,
            string summary)
        {
            return new AcceptanceFinding
            {
                Key = baseline.Key,
                Kind = kind,
                EvaluatedHour = hour,
                Dispatched = bucket.Dispatched,
                Answered = bucket.Answered,
                NotAccepted = bucket.NotAccepted,
                Errored = bucket.Errored,
                Rejected = bucket.Rejected,
                Unacknowledged = bucket.Unacknowledged,
                ObservedRejectionRate = bucket.RejectionRate,
                BaselineRejectionRate = baseline.MeanRejectionRate,
                BaselineHours = baseline.AnsweredHours,
                ObservedLatencyMs = bucket.MeanLatencyMs,
                BaselineLatencyMs = baseline.LatencyHours > 0 ? baseline.MeanLatencyMs : null,
                TopReasonCode = topReasonCode,
                Summary = summary,
                CriticalRejectionRate = _rules.CriticalRejectionRate
            };
        }

        private static string Describe(AcceptanceKey key)
        {
            return $"{key.InterfaceId}/{key.Partner} {key.Standard} {key.MessageClass}";
        }

        /// <summary>
        /// Formatting uses the invariant culture so alerts read the same on any host. For example,
        /// 0.125 prints as "12.5%", never "12,5%".
        /// </summary>
        private static string Percent(double ratio) => (ratio * 100d).ToString("F1", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// For example, 1234 ms prints as "1.2s".
        /// </summary>
        private static string Seconds(double milliseconds) => (milliseconds / 1000d).ToString("F1", CultureInfo.InvariantCulture) + "s";

        private static DateTime TruncateToHour(DateTime value)
        {
            return new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);
        }
    }
}
