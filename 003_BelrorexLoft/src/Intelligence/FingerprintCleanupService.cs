using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Background service that closes open deviation fingerprints not seen for
/// <see cref="InactivityThreshold"/>, once an hour after a short start-up delay, so the set of open
/// fingerprints only holds deviations that still recur.
/// </summary>
public sealed class FingerprintCleanupService : BackgroundService
{
    /// <summary>How long an open fingerprint may go unseen before it is closed.</summary>
    public static readonly TimeSpan InactivityThreshold = TimeSpan.FromDays(30);

    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SweepInterval = TimeSpan.FromHours(1);

    private readonly IFingerprintService _fingerprints;
    private readonly ILogger<FingerprintCleanupService> _logger;

    public FingerprintCleanupService(IFingerprintService fingerprints, ILogger<FingerprintCleanupService> logger)
    {
        _fingerprints = fingerprints;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            using var timer = new PeriodicTimer(SweepInterval);
            do
            {
                await SweepAsync(stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Closes the inactive fingerprints once; a failure is logged and left to the next sweep.</summary>
    internal async Task SweepAsync(CancellationToken ct)
    {
        try
        {
            await _fingerprints.CloseInactiveFingerprintsAsync(InactivityThreshold, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Fingerprint cleanup sweep failed");
        }
    }
}
