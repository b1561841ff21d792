using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Runs <see cref="ITelemetryTransmitter.TransmitPendingAsync"/> once shortly after start and then
/// every <see cref="TelemetryTransmissionOptions.TransmissionInterval"/>. A failed run is logged and
/// the next one goes ahead.
/// </summary>
public sealed class TelemetryTransmissionHostedService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly ITelemetryTransmitter _transmitter;
    private readonly TelemetryTransmissionOptions _options;
    private readonly ILogger<TelemetryTransmissionHostedService> _logger;

    public TelemetryTransmissionHostedService(
        ITelemetryTransmitter transmitter,
        TelemetryTransmissionOptions options,
        ILogger<TelemetryTransmissionHostedService> logger)
    {
        _transmitter = transmitter;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            using var timer = new PeriodicTimer(_options.TransmissionInterval > TimeSpan.Zero
                ? _options.TransmissionInterval
                : TimeSpan.FromHours(1));
            do
            {
                try
                {
                    await _transmitter.TransmitPendingAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Telemetry transmission run failed; retrying at the next interval");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
