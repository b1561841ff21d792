using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// IHostedService that builds, starts, and stops all message sources from service configuration.
/// Sources are registered from config.yaml on startup and drained gracefully on shutdown.
/// </summary>
public sealed class SourceIngestionHostedService : BackgroundService
{
    private readonly ServiceHostConfig _config;
    private readonly IMessageSourceRegistry _registry;
    private readonly ILogger<SourceIngestionHostedService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SourceIngestionHostedService"/> class.
    /// </summary>
    public SourceIngestionHostedService(
        ServiceHostConfig config,
        IMessageSourceRegistry registry,
        ILogger<SourceIngestionHostedService> logger)
    {
        _config = config;
        _registry = registry;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The count is read before registration, so the log reports configured entries rather than
        // successfully started ones.
        var sourceCount = _config.Sources.Sources.Count;

        if (sourceCount == 0)
        {
            _logger.LogInformation(
                "No ingestion sources configured; service is running with health endpoint only");
            // Returning here ends only this service. The host and the health endpoint keep
            // running.
            return;
        }

        // Register all config-defined sources.
        _registry.RegisterFromConfiguration(_config.Sources);

        // Health checks start only after every source has started. Cancellation during startup
        // ends ExecuteAsync before the success log.
        await _registry.StartAllAsync(stoppingToken).ConfigureAwait(false);
        await _registry.StartHealthChecksAsync(stoppingToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Source ingestion started for {Count} configured source(s)", sourceCount);
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Source ingestion stopping; draining sources");
        // Draining happens before base.StopAsync cancels stoppingToken. It also runs when no
        // sources were registered.
        await _registry.StopAllAsync().ConfigureAwait(false);
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
