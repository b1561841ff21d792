using Belrorex.Core;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Computes, stores and checks interface metric baselines.
/// </summary>
public interface IBaselineService
{
    /// <summary>
    /// Computes a baseline from hourly metrics and saves it for the interface.
    /// </summary>
    Task<Result<InterfaceBaseline>> ComputeAndSaveBaselineAsync(
        string interfaceId,
        IReadOnlyList<HourlyMetricsBucket> hourlyData,
        BaselineOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the stored baseline for the interface.
    /// </summary>
    Task<Result<InterfaceBaseline>> GetBaselineAsync(string interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Checks current metrics against the stored baseline and returns any deviations.
    /// </summary>
    Task<IReadOnlyList<BaselineDeviation>> CheckAgainstStoredBaselineAsync(
        MetricsSnapshot currentMetrics,
        BaselineOptions? options = null,
        CancellationToken ct = default);
}
