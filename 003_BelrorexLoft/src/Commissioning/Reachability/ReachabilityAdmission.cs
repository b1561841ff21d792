/*
 * Re-checks reachability documents read back from the store: dependency declarations, observation
 * baselines, drift-throttle state, and run records with their sweeps. Each check returns false
 * instead of throwing. Every check that takes an id also requires the document to belong to that
 * commission. Uniqueness is tracked by a HashSet that is filled inside the All predicate, so the
 * checks placed before Add run first, and the first duplicate stops the scan.
 */
using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Trusted-shape checks over this family's retained documents. A public type nobody asked for
/// could have been built by hand, so the types carry no invariant of their own: every value that
/// leaves this store passes here again.
/// </summary>
internal sealed class ReachabilityAdmission
{
    private readonly IDependencyTargetGuard _targets;

    public ReachabilityAdmission(IDependencyTargetGuard? targets = null)
    {
        _targets = targets ?? new DependencyTargetGuard();
    }

    /// <summary>
    /// A null list is rejected, but an empty one is admitted because All is true over no elements.
    /// Ids are compared ordinally, so "A" and "a" are distinct. Every declaration must also pass
    /// the target guard.
    /// </summary>
    internal bool Declarations(IReadOnlyList<LoftDependency>? values)
    {
        if (values is null) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        return values.All(d => d is not null
                               && LoftCommissionIds.IsSafe(d.DependencyId)
                               && ids.Add(d.DependencyId)
                               && _targets.Validate(d).IsSuccess);
    }

    /// <summary>
    /// No observation may be dated after asOf. Passing legacy skips the declaration-digest check,
    /// and Baseline sets it only for schema version 1. A NotObserved observation must carry a
    /// non-blank LimitCode saying why.
    /// </summary>
    internal bool Observations(
        IReadOnlyList<DependencyObservation>? values,
        DateTimeOffset asOf,
        bool legacy = false)
    {
        if (values is null || !Timestamp(asOf)) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A LimitCode, when present, must be 1 to 128 characters of A-Z, 0-9 and underscore.
        // Detail and Signature are capped by the redactor's maximum lengths, and latency may be
        // absent but never negative.
        return values.All(o => o is not null
                               && LoftCommissionIds.IsSafe(o.DependencyId)
                               && ids.Add(o.DependencyId)
                               && Enum.IsDefined(o.Kind)
                               && Enum.IsDefined(o.Reachability)
                               && Timestamp(o.ObservedAtUtc)
                               && o.ObservedAtUtc <= asOf
                               && o.LatencyMs is null or >= 0
                               && (o.Detail is null || o.Detail.Length <= ReachabilityObservationRedactor.MaximumDetailLength)
                               && (o.Signature is null || o.Signature.Length <= ReachabilityObservationRedactor.MaximumSignatureLength)
                               && (o.LimitCode is null
                                   || o.LimitCode.Length is > 0 and <= 128
                                       && o.LimitCode.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_'))
                               && (legacy || ScopeDigest(o.DeclarationDigest))
                               && (o.Reachability != DependencyReachability.NotObserved
                                   || !string.IsNullOrWhiteSpace(o.LimitCode)));
    }

    /// <summary>
    /// Only version 2 baselines must carry scope digests. The baseline's own ObservedAtUtc is the
    /// upper bound for its observations.
    /// </summary>
    internal bool Baseline(DependencyReachabilityBaseline value, string id)
        => value.CommissionId == id
           && value.SchemaVersion is 1 or 2
           && Observations(value.Observations, value.ObservedAtUtc, value.SchemaVersion == 1);

    internal bool Throttle(DriftThrottleState value, string id)
    {
        if (value.CommissionId != id || value.SchemaVersion != DriftThrottleState.CurrentSchemaVersion || value.Entries is null)
            return false;
        var fingerprints = new HashSet<string>(StringComparer.Ordinal);
        // Every entry needs a unique, non-blank fingerprint. ReportCount must be at least 1 and
        // SuppressedSinceLastReport at least 0, and both must be below int.MaxValue so that one
        // more increment stays in range.
        return value.Entries.All(e => e is not null
                                      && !string.IsNullOrWhiteSpace(e.Fingerprint)
                                      && fingerprints.Add(e.Fingerprint)
                                      && Timestamp(e.LastReportedAtUtc)
                                      && e.ReportCount is > 0 and < int.MaxValue
                                      && e.SuppressedSinceLastReport is >= 0 and < int.MaxValue);
    }

    internal bool Run(ReachabilityRunRecord value, string id)
    {
        if (value.CommissionId != id
            || !Enum.IsDefined(value.Outcome)
            || !Timestamp(value.AttemptedAtUtc)
            || string.IsNullOrWhiteSpace(value.ScheduleDetail))
            return false;
        // A next-eligible time is allowed only on a Waiting run, and it must not precede the
        // attempt. For example, an attempt at 10:00 with next eligibility at 09:59 is rejected.
        if (value.NextEligibleAtUtc is { } next
            && (value.Outcome != ReachabilityRunOutcome.Waiting || !Timestamp(next) || next < value.AttemptedAtUtc))
            return false;
        // Only a Swept run carries a sweep, and every other outcome must carry none.
        return value.Outcome == ReachabilityRunOutcome.Swept
            ? value.Sweep is { } sweep && Sweep(sweep, id, value.AttemptedAtUtc)
            : value.Sweep is null;
    }

    private bool Sweep(ReachabilitySweep value, string id, DateTimeOffset at)
    {
        // The sweep must be evaluated at exactly the run's attempt time, must observe no more
        // dependencies than were declared, and must carry no alerts when nothing was declared. For
        // example, 3 declared with 4 observed is rejected.
        if (value.CommissionId != id
            || value.EvaluatedAtUtc != at
            || !Timestamp(value.EvaluatedAtUtc)
            || value.DeclaredCount < 0
            || value.ObservedCount < 0
            || value.ObservedCount > value.DeclaredCount
            || value.Alerts is null
            || value.Limits is null
            || value.DeclaredCount == 0 && value.Alerts.Count != 0)
            return false;
        var fingerprints = new HashSet<string>(StringComparer.Ordinal);
        // Each alert must be detected at the evaluation time and carry a unique fingerprint. Its
        // family must match ReachabilityFamilies.For for its dependency's kind, and its signal
        // must be one of the five listed codes. A limit's dependency id is optional.
        return value.Alerts.All(a => a is not null
                                     && a.CommissionId == id
                                     && Enum.IsDefined(a.Classification)
                                     && Enum.IsDefined(a.Severity)
                                     && !string.IsNullOrWhiteSpace(a.Summary)
                                     && !string.IsNullOrWhiteSpace(a.Owner)
                                     && !string.IsNullOrWhiteSpace(a.Contact)
                                     && !string.IsNullOrWhiteSpace(a.Fingerprint)
                                     && fingerprints.Add(a.Fingerprint)
                                     && a.SuppressedRepeats >= 0
                                     && Timestamp(a.DetectedAtUtc)
                                     && a.DetectedAtUtc == at
                                     && a.Dependency is { } dependency
                                     && LoftCommissionIds.IsSafe(dependency.DependencyId)
                                     && Enum.IsDefined(dependency.Kind)
                                     && !string.IsNullOrWhiteSpace(dependency.Target)
                                     && a.Family == ReachabilityFamilies.For(dependency.Kind)
                                     && a.Signal is "LOFT_REACHABILITY_DEPENDENCY_UNREACHABLE"
                                         or "LOFT_REACHABILITY_AUTHENTICATION_FAILED"
                                         or "LOFT_REACHABILITY_DEPENDENCY_RECOVERED"
                                         or "LOFT_REACHABILITY_AUTHENTICATION_RECOVERED"
                                         or "LOFT_REACHABILITY_DEPENDENCY_IDENTITY_CHANGED")
               && value.Limits.All(l => l is not null
                                         && !string.IsNullOrWhiteSpace(l.Code)
                                         && !string.IsNullOrWhiteSpace(l.Detail)
                                         && (l.DependencyId is null || LoftCommissionIds.IsSafe(l.DependencyId)));
    }

    /// <summary>
    /// A timestamp must be non-default and have a zero offset, meaning UTC. It must also sit at
    /// least one day below DateTimeOffset.MaxValue.
    /// </summary>
    internal bool Timestamp(DateTimeOffset value)
        => value != default
           && value.Offset == TimeSpan.Zero
           && value <= DateTimeOffset.MaxValue.AddDays(-1);

    /// <summary>
    /// The length of 73 is the 9-character "scope-v1:" prefix plus 64 characters, each a lowercase
    /// hex digit, so uppercase hex fails.
    /// </summary>
    private static bool ScopeDigest(string? value)
        => value is not null
           && value.Length == 73
           && value.StartsWith("scope-v1:", StringComparison.Ordinal)
           && value.AsSpan(9).IndexOfAnyExcept("0123456789abcdef") < 0;
}
