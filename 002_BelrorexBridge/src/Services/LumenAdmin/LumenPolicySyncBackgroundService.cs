/*
 * Hosted loop that does nothing unless the Lumen admin configuration is enabled. Otherwise it asks
 * LumenPolicySyncService to sync if due at startup and then on each timer tick until shutdown. A
 * failure is logged only by its reason code and does not stop the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Bridge.Configuration;

namespace Belrorex.Bridge.Services.LumenAdmin;

public sealed class LumenPolicySyncBackgroundService : BackgroundService
{
    private readonly LumenPolicySyncService _sync;
    private readonly LumenAdminConfiguration _configuration;
    private readonly ILogger<LumenPolicySyncBackgroundService> _logger;

    public LumenPolicySyncBackgroundService(
        LumenPolicySyncService sync,
        LumenAdminConfiguration configuration,
        ILogger<LumenPolicySyncBackgroundService> logger)
    {
        _sync = sync;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_configuration.Enabled) return;

        // Out-of-range settings are clamped to 5–60 minutes: 2 becomes 5, 90 becomes 60.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_configuration.PollIntervalMinutes, 5, 60));
        using var timer = new PeriodicTimer(interval);
        // The do-while runs the first sync immediately instead of waiting a full interval.
        do
        {
            var result = await _sync.SyncIfDueAsync(stoppingToken);
            // A failure only defers the refresh, and the next tick tries again.
            if (result.IsFailure)
            {
                _logger.LogInformation(
                    "Managed Lumen policy refresh deferred with {ReasonCode}",
                    result.Error.Code);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
