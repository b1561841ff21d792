namespace Belrorex.Loft.Partners;

/// <summary>
/// Computes health status for a trading partner based on recent message metrics.
/// </summary>
public interface ITradingPartnerHealthService
{
    /// <summary>
    /// Get health summary for a single partner within a time window.
    /// </summary>
    Task<TradingPartnerHealth> GetHealthAsync(
        Guid partnerId,
        TimeSpan window,
        CancellationToken ct);

    /// <summary>
    /// Get health summaries for all partners within a time window.
    /// </summary>
    Task<IReadOnlyList<TradingPartnerHealth>> GetAllHealthAsync(
        TimeSpan window,
        CancellationToken ct);
}
