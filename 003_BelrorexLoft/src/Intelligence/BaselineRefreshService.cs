/*
 * Runs a loop that waits until the next configured time of day in UTC and then refreshes
 * baselines. Each refresh takes every interface id from the repository, fetches that interface's
 * hourly metrics over the options window, computes a baseline with the engine, and saves each
 * successful result. Interfaces with no store, a failed fetch, no data or a failed computation are
 * counted as skipped. A failed run is logged and the loop waits for the next day, while
 * cancellation ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Background service that computes baselines for all interfaces once daily.
/// </summary>
public sealed class BaselineRefreshService : BackgroundService
{
    private readonly IBaselineRepository _repository;
    private readonly BaselineComputationEngine _engine;
    private readonly ILogger<BaselineRefreshService> _logger;
    /// <summary>
    /// Optional, and when it is null RunRefreshAsync skips every interface without computing
    /// anything.
    /// </summary>
    private readonly ILoftMetricsStore? _metricsStore;
    private readonly BaselineOptions _options;
    /// <summary>
    /// Read as UTC, because ComputeDelayUntilNextRun measures it against DateTime.UtcNow.
    /// </summary>
    private readonly TimeOnly _refreshTime;

    /// <summary>
    /// Constructor without a metrics store; uses default options and a 3 AM refresh time.
    /// </summary>
    public BaselineRefreshService(
        IBaselineRepository repository,
        BaselineComputationEngine engine,
        ILogger<BaselineRefreshService> logger)
        : this(repository, engine, logger, null, null, new TimeOnly(3, 0))
    {
    }

    /// <summary>
    /// Full constructor that wires in a metrics store and options.
    /// </summary>
    public BaselineRefreshService(
        IBaselineRepository repository,
        BaselineComputationEngine engine,
        ILogger<BaselineRefreshService> logger,
        ILoftMetricsStore? metricsStore = null,
        BaselineOptions? options = null,
        TimeOnly? refreshTime = null)
    {
        _repository = repository;
        _engine = engine;
        _logger = logger;
        _metricsStore = metricsStore;
        _options = options ?? new BaselineOptions();
        _refreshTime = refreshTime ?? new TimeOnly(3, 0); // 3 AM — off-peak, data settled
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BaselineRefreshService started. Daily refresh at {RefreshTime} UTC", _refreshTime);

        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay is recomputed from the clock after each run, so the schedule stays
            // anchored to _refreshTime rather than to when the last run ended.
            var delay = ComputeDelayUntilNextRun();

            _logger.LogDebug("Next baseline refresh in {Delay}", delay);

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // A stop request during the wait ends the service quietly, without running a
                // refresh or logging an error.
                break;
            }

            try
            {
                // Cancellation thrown inside the refresh is excluded by the filter below, so it
                // propagates out of ExecuteAsync.
                await RunRefreshAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed run is logged and the next day's refresh still runs.
                _logger.LogError(ex, "Daily baseline refresh failed");
            }
        }
    }

    internal async Task RunRefreshAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Starting daily baseline refresh");

        var interfaceIds = await _repository.GetAllInterfaceIdsAsync(ct);
        var refreshed = 0;
        var skipped = 0;

        foreach (var interfaceId in interfaceIds)
        {
            // Checked before each interface, so a stop request leaves the remaining interfaces
            // unprocessed and uncounted in the final totals.
            if (ct.IsCancellationRequested) break;

            if (_metricsStore == null)
            {
                _logger.LogDebug("No metrics store configured; skipping auto-refresh for {InterfaceId}", interfaceId);
                skipped++;
                continue;
            }

            IReadOnlyList<HourlyMetricsBucket> hourlyData;
            try
            {
                hourlyData = await _metricsStore.GetHourlyMetricsAsync(TimeSpan.FromDays(_options.WindowDays), interfaceId);
            }
            catch (Exception ex)
            {
                // A store failure only skips this interface, and the loop moves on to the next
                // one.
                _logger.LogError(ex, "Failed to fetch hourly metrics for {InterfaceId}", interfaceId);
                skipped++;
                continue;
            }

            if (hourlyData.Count == 0)
            {
                _logger.LogDebug("No recent activity for {InterfaceId}, skipping refresh", interfaceId);
                skipped++;
                continue;
            }

            // Only an engine failure is counted as skipped, so a baseline with IsValid false is
            // still saved and counted as refreshed.
            var result = _engine.Compute(interfaceId, hourlyData, _options);
            if (result.IsSuccess)
            {
                // Save errors are not caught here, so one failing save ends the whole run and
                // reaches the catch in ExecuteAsync.
                await _repository.SaveBaselineAsync(result.Value, ct);
                _logger.LogInformation("Refreshed baseline for {InterfaceId}: {DataPoints} points, valid={IsValid}",
                    interfaceId, result.Value.DataPointCount, result.Value.IsValid);
                refreshed++;
            }
            else
            {
                _logger.LogWarning("Baseline computation failed for {InterfaceId}: {Error}", interfaceId, result.Error);
                skipped++;
            }
        }

        _logger.LogInformation("Daily baseline refresh complete: {Refreshed} refreshed, {Skipped} skipped",
            refreshed, skipped);
    }

    /// <summary>
    /// With a refresh time of 03:00, at 02:30 UTC this returns 30 minutes, and at 10:00 UTC it
    /// returns 17 hours until tomorrow's 03:00.
    /// </summary>
    private TimeSpan ComputeDelayUntilNextRun()
    {
        // Calculate delay until the next refresh time
        var now = DateTime.UtcNow;
        var nextRun = now.Date.Add(_refreshTime.ToTimeSpan());
        // Using <= means that at exactly 03:00, or just after a quick run that started then, the
        // next run is tomorrow and not immediate.
        if (nextRun <= now)
            nextRun = nextRun.AddDays(1);
        return nextRun - now;
    }
}
