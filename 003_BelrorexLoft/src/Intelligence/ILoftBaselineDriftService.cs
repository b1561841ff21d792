namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Builds read-only drift explanations from persisted baseline fingerprints.
/// </summary>
public interface ILoftBaselineDriftService
{
    /// <summary>
    /// Explains persisted profile, cardinality, and volume deviations for an interface.
    /// </summary>
    /// <param name="interfaceId">Interface identifier.</param>
    /// <param name="window">Lookback window.</param>
    /// <param name="minimumSeverity">Optional minimum severity to include.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<LoftDriftSummary> ExplainAsync(
        string interfaceId,
        TimeSpan window,
        DeviationSeverity? minimumSeverity,
        CancellationToken ct = default);
}
