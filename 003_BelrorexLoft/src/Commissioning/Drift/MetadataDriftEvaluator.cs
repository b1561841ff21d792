using System.Security.Cryptography;
using System.Text;
using Belrorex.Core;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Runs one metadata-drift sweep: compare a fresh read of a commissioned endpoint against its baseline and
/// turn material change into fingerprinted, owner-routed alerts.
/// </summary>
/// <remarks>
/// Owner class for drift evaluation against a commission. It selects the families covering the commissioned
/// assertions, discloses the unauthorized watch as typed limits, compares the baseline to the current
/// reading per family, throttles re-reports by fingerprint, cites the authorizing assertions on every alert,
/// and advances the stored baseline only when no breaking change was found.
/// </remarks>
public sealed class MetadataDriftEvaluator : IMetadataDriftEvaluator
{
    private readonly IReadOnlyList<IMetadataDriftMonitor> _monitors;
    private readonly ICommissionedAssertionAuthorizer _authorizer;
    private readonly IMetadataDriftStateStore _store;
    private readonly DriftAlertThrottle _throttle;

    public MetadataDriftEvaluator(
        IEnumerable<IMetadataDriftMonitor> monitors,
        ICommissionedAssertionAuthorizer authorizer,
        IMetadataDriftStateStore store,
        DriftAlertThrottle throttle)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // Copied once so the sweep iterates a fixed list, however often Evaluate is called.
        _monitors = monitors.ToArray();
        _authorizer = authorizer;
        _store = store;
        _throttle = throttle;
    }

    /// <inheritdoc />
    public MetadataDriftSweep Evaluate(LoftCommission commission, EndpointMetadataObservation observation, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(commission);
        ArgumentNullException.ThrowIfNull(observation);

        var limits = new List<MetadataDriftLimit>();
        var inventory = _authorizer.Authorize(commission, nowUtc);

        if (inventory.IsFullyLimited)
        {
            // Reports the authorizer's first limit when it gave one. Nothing is read, compared or
            // saved, so the baseline and throttle state stay untouched.
            limits.Add(new MetadataDriftLimit(
                "LOFT_DRIFT_COMMISSION_NOT_SCHEDULABLE",
                inventory.Limits.Count > 0 ? inventory.Limits[0].Detail : "The commissioning authorizes no assertions."));
            return new MetadataDriftSweep
            {
                CommissionId = commission.CommissionId,
                EvaluatedAtUtc = nowUtc,
                Limits = limits,
                Observation = observation
            };
        }

        var baselineResult = _store.GetBaseline(commission.CommissionId);
        // A failed baseline read stops the sweep before any comparison. Treating it as "no
        // baseline" would overwrite the stored one with this observation.
        if (baselineResult.IsFailure)
        {
            limits.Add(new MetadataDriftLimit(baselineResult.Error.Code, baselineResult.Error.Message));
            return new MetadataDriftSweep
            {
                CommissionId = commission.CommissionId,
                EvaluatedAtUtc = nowUtc,
                Limits = limits,
                Observation = observation
            };
        }

        EndpointMetadataObservation? baseline = baselineResult.Value;
        if (baseline is null)
        {
            // The first observation becomes the baseline unconditionally. A change already present
            // at this point is never reported, since later sweeps compare against it.
            _store.SaveBaseline(observation);
            limits.Add(new MetadataDriftLimit(
                "LOFT_DRIFT_BASELINE_ESTABLISHED",
                "No prior observation existed, so this sweep established the baseline and compared nothing."));
            return new MetadataDriftSweep
            {
                CommissionId = commission.CommissionId,
                EvaluatedAtUtc = nowUtc,
                Limits = limits,
                Observation = observation,
                BaselineEstablished = true
            };
        }

        var context = new MetadataDriftContext(commission.Artifact, nowUtc);
        var rawFindings = new List<(MetadataDriftFinding Finding, IReadOnlyList<CommissionedAssertion> Cited)>();

        // Ordinal order by family makes limits and findings come out in the same order on every
        // sweep.
        foreach (var monitor in _monitors.OrderBy(m => m.Family, StringComparer.Ordinal))
        {
            // Each family cites only authorized assertions of the kinds it covers, sorted by id,
            // so a citation list is stable across sweeps.
            var cited = inventory.Monitored
                .Where(assertion => monitor.CoveredAssertionKinds.Contains(assertion.Kind, StringComparer.Ordinal))
                .OrderBy(assertion => assertion.AssertionId, StringComparer.Ordinal)
                .ToArray();

            if (cited.Length == 0)
            {
                limits.Add(new MetadataDriftLimit(
                    "LOFT_DRIFT_FAMILY_NOT_COMMISSIONED",
                    $"No authorized assertion is of a kind this family watches ({string.Join(", ", monitor.CoveredAssertionKinds)}), so it did not run.",
                    monitor.Family));
                continue;
            }

            // A sweep that carries no reading of a surface this family compares must not report "unchanged":
            // the comparison is absent, and is disclosed as such rather than shown as passing.
            if (!monitor.ObservesSurface(observation))
            {
                limits.Add(new MetadataDriftLimit(
                    "LOFT_DRIFT_SURFACE_NOT_OBSERVED",
                    "This sweep carries no reading of the surface this family compares, so an unchanged result would not mean the surface is unchanged.",
                    monitor.Family));
                continue;
            }

            foreach (var finding in monitor.Compare(baseline, observation, context))
            {
                // Redaction happens before fingerprinting, throttling and alert building, so no
                // later step sees the unredacted values.
                rawFindings.Add((DriftValueRedactor.Redact(finding), cited));
            }
        }

        var throttleStateResult = _store.GetThrottleState(commission.CommissionId);
        // A failed throttle-state read falls back to empty state. Repeats are then reported again
        // rather than suppressed, and the save below replaces the stored state.
        var state = throttleStateResult.IsSuccess
            ? throttleStateResult.Value!
            : new DriftThrottleState { CommissionId = commission.CommissionId };

        var alerts = new List<MetadataDriftAlert>();
        var decisions = new List<(string Fingerprint, DriftThrottleDecision Decision)>();
        foreach (var (finding, cited) in rawFindings)
        {
            var fingerprint = Fingerprint(commission.CommissionId, finding);
            // The schedule's check interval is passed with each decision, and every decision is
            // recorded whether reported or suppressed.
            var decision = _throttle.Decide(
                state, fingerprint, commission.Artifact.Schedule.CheckIntervalMinutes, nowUtc);
            decisions.Add((fingerprint, decision));

            if (decision.Report)
            {
                alerts.Add(ToAlert(commission, baseline, observation, finding, cited, fingerprint, decision, nowUtc));
            }
        }

        // Throttle state is saved even when no alert is reported, so suppressed repeats still
        // count.
        _store.SaveThrottleState(_throttle.Apply(state, decisions, nowUtc));

        // Advance the baseline only when no compared family reported a breaking change: a breaking change adopted
        // as the new baseline would stop alerting.
        var breakingPresent = rawFindings.Any(entry => entry.Finding.Classification == MetadataDriftClassification.Breaking);
        // Non-breaking changes are adopted here, so they are reported once and then stop differing
        // from the baseline.
        if (!breakingPresent)
        {
            _store.SaveBaseline(observation);
        }

        return new MetadataDriftSweep
        {
            CommissionId = commission.CommissionId,
            EvaluatedAtUtc = nowUtc,
            BaselineAdvanced = !breakingPresent,
            Alerts = alerts
                .OrderByDescending(alert => alert.Classification == MetadataDriftClassification.Breaking)
                .ThenByDescending(alert => alert.Severity)
                .ThenBy(alert => alert.Family, StringComparer.Ordinal)
                .ThenBy(alert => alert.Subject ?? string.Empty, StringComparer.Ordinal)
                .ToArray(),
            Limits = limits,
            Observation = observation
        };
    }

    private static MetadataDriftAlert ToAlert(
        LoftCommission commission,
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftFinding finding,
        IReadOnlyList<CommissionedAssertion> cited,
        string fingerprint,
        DriftThrottleDecision decision,
        DateTimeOffset nowUtc)
    {
        // Every alert cites the commission's evidence envelope and both observation times, so the
        // change can be traced to what was approved.
        var anchor = commission.Artifact.EvidenceAnchor;
        return new MetadataDriftAlert
        {
            CommissionId = commission.CommissionId,
            EndpointId = commission.Artifact.Endpoint.EndpointId,
            Family = finding.Family,
            Signal = finding.Signal,
            Classification = finding.Classification,
            Severity = Severity(finding, cited),
            Summary = finding.Summary,
            Subject = finding.Subject,
            PriorValue = finding.PriorValue,
            CurrentValue = finding.CurrentValue,
            Assertions = cited.Select(assertion => new DriftAssertionCitation
            {
                AssertionId = assertion.AssertionId,
                Kind = assertion.Kind,
                Description = assertion.Description,
                Severity = assertion.Severity,
                CommissionedStatus = assertion.LastStatus
            }).ToArray(),
            Evidence = new DriftEvidenceCitation
            {
                EnvelopeId = anchor.EnvelopeId,
                EnvelopeSha256 = anchor.Sha256,
                EnvelopeCapturedAtUtc = anchor.CapturedAtUtc,
                BaselineObservedAtUtc = baseline.ObservedAtUtc,
                CurrentObservedAtUtc = current.ObservedAtUtc
            },
            Owner = commission.Ownership.Owner,
            Contact = commission.Ownership.Contact,
            EscalationContact = commission.Ownership.EscalationContact,
            DetectedAtUtc = nowUtc,
            Fingerprint = fingerprint,
            SuppressedRepeats = decision.SuppressedRepeats
        };
    }

    /// <summary>
    /// Alert severity follows the authorizing assertions — the operational importance it was commissioned at,
    /// after the orientation has already been decided.
    /// </summary>
    private static CommissionedAssertionSeverity Severity(
        MetadataDriftFinding finding,
        IReadOnlyList<CommissionedAssertion> cited)
    {
        // Cited is never empty here, because families with no cited assertion are skipped before
        // comparing, so Max does not throw. A default classification yields default severity.
        return finding.Classification != default(MetadataDriftClassification)
            ? cited.Max(assertion => assertion.Severity)
            : default(CommissionedAssertionSeverity);
    }

    /// <summary>
    /// Stable key for one change: the same change produces the same key on every sweep, so repeated reports
    /// of it can be throttled. Built on identity, not on the prior and current values.
    /// </summary>
    internal static string Fingerprint(string commissionId, MetadataDriftFinding finding)
    {
        // Prior and current values are left out, so a value that keeps changing under the same
        // subject throttles as one change. Newline-joined, a null subject hashes the same as an
        // empty one.
        var material = string.Join('\n', commissionId, finding.Family, finding.Signal, finding.Subject ?? string.Empty, finding.Classification.ToString());
        // Lowercase hex of SHA-256, 64 characters, the same string on every run for the same
        // input.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}
