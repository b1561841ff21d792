/*
 * Runs as a hosted background loop that, every hour, gets the repository from the factory, rolls
 * up hourly metrics and then purges old messages and minute buckets using the configured retention
 * spans. If PostgreSQL is not configured at startup, it exits at once and never checks again. Each
 * cycle waits before it works, so the first aggregation happens an hour after start.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Data;

public sealed class MetricsAggregationService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly ILoftRepositoryFactory _factory;
    private readonly LoftDataConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILogger<MetricsAggregationService> _logger;

    private static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);

    public MetricsAggregationService(
        ILoftRepositoryFactory factory,
        LoftDataConfiguration config,
        Microsoft.Extensions.Logging.ILogger<MetricsAggregationService> logger)
    {
        _factory = factory;
        _config = config;
        _logger = logger;
    }

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        if (!_factory.IsPostgresConfigured)
        {
            _logger.LogDebug("PostgreSQL not configured — MetricsAggregationService will not run.");
            return;
        }

        _logger.LogInformation("MetricsAggregationService started. Aggregation interval: {Interval}.", DefaultInterval);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // If the service is cancelled during the wait, the exception ends the loop instead
                // of running one more cycle.
                await System.Threading.Tasks.Task.Delay(DefaultInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                break;
            }

            // The repository is fetched again on every cycle. A null result skips only this cycle
            // and waits another full hour.
            var repository = _factory.GetRepository();
            if (repository is null)
            {
                _logger.LogWarning("PostgreSQL repository unavailable during aggregation cycle — skipping.");
                continue;
            }

            try
            {
                _logger.LogInformation("Aggregating hourly metrics.");
                // Aggregation runs before purging in the same cycle. If aggregation throws, the
                // purge is skipped until the next cycle.
                await repository.AggregateHourlyMetricsAsync(stoppingToken).ConfigureAwait(false);

                _logger.LogInformation(
                    "Purging data older than {MessageRetention} (messages) / {MinuteRetention} (minute buckets).",
                    _config.MessageRetention, _config.MinuteMetricsRetention);
                await repository.PurgeOldDataAsync(_config.MessageRetention, _config.MinuteMetricsRetention, stoppingToken)
                    .ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                break;
            }
            catch (System.Exception ex)
            {
                // Other errors are logged and swallowed so the service keeps running, and the next
                // attempt comes after the next full interval.
                _logger.LogError(ex, "Error during metrics aggregation/purge cycle.");
            }
        }

        _logger.LogInformation("MetricsAggregationService stopped.");
    }
}
