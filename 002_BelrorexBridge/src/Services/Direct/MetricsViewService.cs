using Belrorex.Loft.Metrics;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// One view of Loft's metrics over a window: the process totals, the hourly buckets and the
/// number of alerts raised in the window.
/// </summary>
public sealed class MetricsViewService
{
    private readonly ILoftMetricsStore _store;

    public MetricsViewService(ILoftMetricsStore store) => _store = store;

    /// <summary>The metrics of the last <paramref name="window"/>.</summary>
    public async Task<MetricsView> GetViewAsync(TimeSpan window)
    {
        var totals = await _store.GetMetricsAsync();
        var hourly = await _store.GetHourlyMetricsAsync(window);
        var alerts = await _store.GetAlertCountAsync(window);
        return new MetricsView(window, totals, hourly, alerts);
    }
}

/// <summary>Loft's metrics over a window.</summary>
public sealed record MetricsView(
    TimeSpan Window,
    LoftMetrics Totals,
    IReadOnlyList<HourlyMetricsBucket> Hourly,
    int AlertCount);
