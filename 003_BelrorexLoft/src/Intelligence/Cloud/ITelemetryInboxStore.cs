namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Store interface for server-side telemetry inbox operations used by retention policies.
/// </summary>
public interface ITelemetryInboxStore
{
    /// <summary>
    /// Purges all telemetry records older than the specified cutoff date.
    /// </summary>
    /// <param name="cutoff">Records received before this UTC date will be deleted.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Number of records purged.</returns>
    Task<int> PurgeOlderThanAsync(DateTime cutoff, CancellationToken ct = default);

    /// <summary>
    /// Purges all contribution log entries older than the specified cutoff date.
    /// </summary>
    /// <param name="cutoff">Logs recorded before this UTC date will be deleted.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Number of log entries purged.</returns>
    Task<int> PurgeContributionsOlderThanAsync(DateTime cutoff, CancellationToken ct = default);
}
