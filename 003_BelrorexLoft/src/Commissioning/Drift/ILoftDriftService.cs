using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Runs metadata-drift sweeps for commissions. Evaluation is principal: it
/// detects, classifies, preserves evidence, and notifies, and never rewrites a
/// commission or assigns impact. An overlapping run for the same commission is
/// refused with a typed retryable outcome rather than queued.
/// </summary>
public interface ILoftDriftService
{
    /// <summary>
    /// A second run already in progress for the same commission makes this return a retryable
    /// failure; the call is not queued.
    /// </summary>
    Task<Result<MetadataDriftRunRecord>> RunAsync(
        string commissionId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default);

    Result<MetadataDriftRunRecord> GetLastRun(string commissionId);

    Result<IReadOnlyList<LoftDriftStatus>> ListStatus();

    /// <summary>
    /// Clears the baseline so the next healthy observation becomes the new one; false when there
    /// was none.
    /// </summary>
    Result<bool> ResetBaseline(string commissionId);
}
