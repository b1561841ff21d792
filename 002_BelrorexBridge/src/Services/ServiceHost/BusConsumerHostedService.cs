using Belrorex.Loft.Configuration;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Services;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Drains the in-process <see cref="IMessageBus"/> under the <c>"service"</c>
/// consumer group and dispatches each message to the Loft processor, using
/// the processing options configured for the message's interface (or the
/// defaults when none are configured). This consumer owns the subscribe loop
/// and the per-message scope.
/// </summary>
public sealed class BusConsumerHostedService : BackgroundService
{
    private readonly IMessageBus _bus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BusConsumerHostedService> _logger;
    private readonly IReadOnlyDictionary<string, LoftProcessingOptions> _optionsByInterface;

    public BusConsumerHostedService(
        IMessageBus bus,
        IServiceScopeFactory scopeFactory,
        ServiceHostConfig config,
        ILogger<BusConsumerHostedService> logger)
    {
        _bus = bus;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _optionsByInterface = BuildOptionsMap(config);
    }

    private static IReadOnlyDictionary<string, LoftProcessingOptions> BuildOptionsMap(ServiceHostConfig config)
    {
        // Interface IDs match case-insensitively, and when two sources share an ID the later one
        // wins. Sources with a blank ID are skipped, so messages for them fall back to the
        // defaults.
        var map = new Dictionary<string, LoftProcessingOptions>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in config.Sources.Sources)
        {
            if (string.IsNullOrWhiteSpace(def.InterfaceId))
                continue;

            map[def.InterfaceId] = LoftProcessingOptions.FromSourceDefinition(def);
        }
        return map;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Bus consumer started; draining ingestion bus into Loft processor");

        // Handles one message at a time: the next is not pulled until the current one finishes or
        // fails.
        await foreach (var msg in _bus.SubscribeAsync("service", stoppingToken).ConfigureAwait(false))
        {
            // Cancellation ends the loop only when the host is stopping. Any other
            // OperationCanceledException is logged like other failures, and the loop continues.
            try
            {
                // A fresh scope per message, so scoped services, including the processor, are
                // disposed after each message and share no state between messages.
                await using var scope = _scopeFactory.CreateAsyncScope();
                var processor = scope.ServiceProvider.GetRequiredService<ILoftProcessor>();
                var opts = _optionsByInterface.TryGetValue(msg.InterfaceId, out var configured)
                    ? configured
                    : LoftProcessingOptions.Default;

                await processor.ProcessMessageAsync(msg, opts, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Host is shutting down; unwind cleanly.
                break;
            }
            catch (Exception ex)
            {
                // Log and keep the loop alive — one bad message should not
                // wedge the whole service.
                _logger.LogWarning(ex, "Bus consumer: unhandled exception processing message from {Source} ({Interface}); continuing", msg.SourceType, msg.InterfaceId);
            }
        }

        _logger.LogInformation("Bus consumer stopped");
    }

    /// <summary>
    /// The base implementation cancels stoppingToken, then waits for ExecuteAsync to finish or for
    /// cancellationToken to fire.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Bus consumer stopping");
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
