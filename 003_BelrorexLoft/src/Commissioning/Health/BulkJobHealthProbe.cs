/*
 * Grades each commissioned Bulk assertion against the export jobs that a status source reports for
 * one commissioning, and never starts a job itself. ObserveAsync fetches the job list once. If the
 * list is empty, every assertion comes back NotObservable. Otherwise it derives a stuck threshold
 * and a backlog depth, which every assertion shares. Grade then checks for errored jobs, then
 * missing or expired jobs, then stuck jobs, and the first match makes the outcome Drifted. Grade
 * reads nothing from the assertion but its id, so all assertions in one call get the same outcome
 * and detail.
 */
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

public sealed class BulkJobHealthProbe : ICommissionHealthProbe
{
    /// <summary>
    /// Every graded observation reports zero latency, because grading reads job status rather than
    /// timing a request.
    /// </summary>
    private static readonly TimeSpan NoRequestLatency = TimeSpan.Zero;
    public const string Family = "bulk-job";
    private const string AssertionPrefix = "bulk-";
    /// <summary>
    /// With a 15-minute check interval, a job still in progress after 45 minutes counts as stuck.
    /// </summary>
    private const int StuckIntervalMultiple = 3;
    private readonly IBulkJobStatusSource _jobs;

    public BulkJobHealthProbe(IBulkJobStatusSource jobs)
    {
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
    }

    public string FamilyId => Family;
    public ProbeEffect Effect => ProbeEffect.Mutating;

    /// <summary>
    /// Matching ignores case, so "BULK-x" and "bulk-x" are both claimed.
    /// </summary>
    internal static bool OwnsAssertionId(string assertionId) =>
        assertionId.StartsWith(AssertionPrefix, StringComparison.OrdinalIgnoreCase);

    public bool Claims(CommissionedAssertion assertion)
    {
        ArgumentNullException.ThrowIfNull(assertion);
        return OwnsAssertionId(assertion.AssertionId);
    }

    public async Task<IReadOnlyList<HealthObservation>> ObserveAsync(
        CommissionHealthProbeContext context,
        IReadOnlyList<CommissionedAssertion> assertions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(assertions);

        // This single fetch serves every assertion in the call.
        IReadOnlyList<BulkJobStatus> jobs = await _jobs.GetJobsAsync(context.CommissionId, ct).ConfigureAwait(false);

        if (jobs.Count == 0)
        {
            // No job in view is not a breach of the commissioned contract; it is a
            // witness that cannot be held here.
            return [.. assertions.Select(assertion => new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.NotObservable,
                Detail: "No export job is in view for this commissioning, so Bulk health cannot be "
                    + "observed without starting one, which monitoring does not do.",
                Latency: TimeSpan.Zero,
                BacklogDepth: null,
                Code: null))];
        }

        // With a check interval of 10 minutes, stuckAfter is 30 minutes.
        TimeSpan stuckAfter = TimeSpan.FromMinutes(context.Schedule.CheckIntervalMinutes * (double)StuckIntervalMultiple);
        // Backlog is the largest queued count any job reports, not a sum: jobs reporting 2 and 5
        // give 5.
        int backlog = jobs.Max(job => job.QueuedJobCount);

        List<HealthObservation> observations = new(assertions.Count);
        foreach (CommissionedAssertion assertion in assertions)
        {
            observations.Add(Grade(assertion, jobs, stuckAfter, backlog, context.NowUtc));
        }

        return observations;
    }

    private static HealthObservation Grade(
        CommissionedAssertion assertion,
        IReadOnlyList<BulkJobStatus> jobs,
        TimeSpan stuckAfter,
        int backlog,
        DateTimeOffset nowUtc)
    {
        // A Failed job and a job that carries error entries both count. Only the first match in
        // list order is named, even if later jobs also failed.
        BulkJobStatus? errored = jobs.FirstOrDefault(job =>
            job.State == BulkJobState.Failed || job.ErrorEntryCount > 0);
        if (errored is not null)
        {
            string detail = errored.State == BulkJobState.Failed
                ? $"Export job '{errored.JobId}' failed."
                : $"Export job '{errored.JobId}' completed with {errored.ErrorEntryCount} error entries.";
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.Drifted,
                Detail: detail,
                Latency: NoRequestLatency,
                BacklogDepth: backlog,
                Code: "LOFT_HEALTH_BULK_JOB_ERRORED");
        }

        // An expired job counts as missing only if it is not Complete. A job with no expiry is
        // missing only when it is Gone. This runs after the error check, so a failed job that has
        // also expired is reported as errored.
        BulkJobStatus? missing = jobs.FirstOrDefault(job =>
            job.State == BulkJobState.Gone ||
            (job.ExpiresAtUtc is { } expiresAt &&
             nowUtc > expiresAt &&
             job.State != BulkJobState.Complete));
        if (missing is not null)
        {
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.Drifted,
                Detail: $"Export job '{missing.JobId}' is no longer retrievable"
                        + $"{(missing.ExpiresAtUtc is { } expiresAt ? $"; its declared retention ended at {expiresAt:O}." : ".")}",
                Latency: NoRequestLatency,
                BacklogDepth: backlog,
                Code: "LOFT_HEALTH_BULK_JOB_EXPIRED");
        }

        // The comparison is strict, so a job that has run exactly stuckAfter is not yet stuck.
        BulkJobStatus? stuck = jobs.FirstOrDefault(job =>
            job.State == BulkJobState.InProgress && nowUtc - job.StartedAtUtc > stuckAfter);
        if (stuck is not null)
        {
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.Drifted,
                Detail: $"Export job '{stuck.JobId}' has been in progress for "
                        + $"{(nowUtc - stuck.StartedAtUtc).TotalMinutes:0} minutes, past the "
                        + $"{stuckAfter.TotalMinutes:0}-minute commissioned patience.",
                Latency: NoRequestLatency,
                BacklogDepth: backlog,
                Code: "LOFT_HEALTH_BULK_JOB_STUCK");
        }

        // Queued jobs, and jobs still within their patience, count toward the total but not as
        // completed, giving a detail such as "2 of 3".
        int completed = jobs.Count(job => job.State == BulkJobState.Complete);
        return new HealthObservation(
            AssertionId: assertion.AssertionId,
            FamilyId: Family,
            Outcome: HealthObservationOutcome.Holding,
            Detail: $"{completed} of {jobs.Count} export jobs in view completed without error entries.",
            Latency: NoRequestLatency,
            BacklogDepth: backlog,
            Code: null);
    }
}
