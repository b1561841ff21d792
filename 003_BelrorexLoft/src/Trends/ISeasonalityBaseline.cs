/*
 * Builds a seasonality baseline for one interface's metric over a look-back span. The baseline is
 * then used to score how far a value at a given timestamp deviates from it.
 */
namespace Belrorex.Loft.Trends;

public interface ISeasonalityBaseline
{
    Task<SeasonalityBaselineResult> ComputeBaselineAsync(
        string interfaceId,
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default);

    double ComputeDeviationScore(
        SeasonalityBaselineResult baseline,
        DateTime timestamp,
        double currentValue);
}
