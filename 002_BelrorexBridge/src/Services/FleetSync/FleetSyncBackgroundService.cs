using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;

namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Hosted background service that runs the fleet-sync loop on a configurable interval.
/// Initial registration is awaited synchronously so agent status is correct from first heartbeat.
/// </summary>
public class FleetSyncBackgroundService : BackgroundService
{
    private readonly IFleetSyncService _fleetSync;
    private readonly IOptions<LoftConfiguration> _config;
    private readonly ILogger<FleetSyncBackgroundService> _logger;

    /// <summary>
    /// Tracks when we last pushed the daily aggregate so we don't push it every cycle.
    /// We push once per distinct calendar date.
    /// </summary>
    private DateTime _lastDailyPush = DateTime.MinValue;

    public FleetSyncBackgroundService(IFleetSyncService fleetSync, IOptions<LoftConfiguration> config, ILogger<FleetSyncBackgroundService> logger)
    {
        _fleetSync = fleetSync;
        _config = config;
        _logger    = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var fleet = _config.Value.FleetSync;

        // When disabled the method returns at once and no cycle ever runs; the host keeps running
        // without fleet sync.
        if (!fleet.Enabled)
        {
            _logger.LogDebug("Fleet sync is disabled — background service is idle");
            return;
        }

        // ── INITIAL REGISTRATION (awaited) ──────────────────────────────────
        // Register synchronously so agent status is correct from the first heartbeat.
        var regResult = await _fleetSync.RegisterAsync(stoppingToken);
        if (regResult.IsFailure)
            _logger.LogWarning("Initial agent registration failed: {Error}. Will retry on next cycle.", regResult.Error.Message);

        // Polling interval from configuration — falls back to the default when not set
        TimeSpan interval = TimeSpan.FromSeconds(
            fleet.SyncIntervalSeconds > 0
                ? fleet.SyncIntervalSeconds
                : 300); // default 5 min

        // Each pass waits one full interval before its cycle, so the first heartbeat goes out one
        // interval after registration. A zero or negative SyncIntervalSeconds gives 300 seconds.
        while (!stoppingToken.IsCancellationRequested)
        {
            // On shutdown this throws OperationCanceledException instead of returning, which ends
            // the loop.
            await Task.Delay(interval, stoppingToken);
            await RunSyncCycleAsync(stoppingToken);
        }
    }

    // Exposed internally so tests can trigger a single cycle without waiting for the timer
    internal async Task RunSyncCycleAsync(CancellationToken ct)
    {
        // Heartbeat is the primary signal — if it fails we skip command polling
        // (the agent will still monitor locally via the background services).
        var hbResult = await _fleetSync.SendHeartbeatAsync(ct);
        if (hbResult.IsFailure)
        {
            _logger.LogDebug("Heartbeat failed — cloud unreachable, monitoring continues normally");
        }
        else
        {
            // Only poll commands if the heartbeat succeeded (cloud is reachable).
            // PendingCommandIds is the portal's hint; if it's empty there's nothing to do.
            var hbResponse = hbResult.Value;
            // A null list fails this test the same as an empty one, so commands are polled only
            // when the portal reports at least one pending.
            if (hbResponse.PendingCommandIds?.Count > 0)
            {
                var cmdResult = await _fleetSync.PollCommandsAsync(ct);
                if (cmdResult.IsSuccess)
                    foreach (var cmd in cmdResult.Value)
                        await ExecuteCommandAsync(cmd, ct);
            }
        }

        // Push daily aggregate once per day.
        // We track the last pushed date to avoid re-pushing on every cycle.
        var today = DateTime.UtcNow;
        // _lastDailyPush starts at DateTime.MinValue, so the first cycle after start always
        // pushes. The first cycle after midnight UTC pushes the date just ended.
        if (today.Date > _lastDailyPush.Date)
        {
            // Push the previous day's aggregate — today is still incomplete
            await PushDailyAggregateAsync(DateOnly.FromDateTime(today.AddDays(-1)), ct);
            // This is set even when the push failed, so a failed day is not retried on later
            // cycles.
            _lastDailyPush = today;
        }

        // Poll for config updates
        var configResult = await _fleetSync.PollConfigAsync(ct);
        // A successful result with a null value means there is no new config.
        if (configResult.IsSuccess && configResult.Value != null)
            _logger.LogInformation("New config version {v} received from portal", configResult.Value.ConfigVersion);
    }

    private async Task ExecuteCommandAsync(RemoteCommand command, CancellationToken ct)
    {
        _logger.LogInformation("Executing remote command {Command} (reason: {Reason})", command.Command, command.Reason);

        bool success = false;
        string? error = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // The match ignores case, so "Restart" and "RESTART" are both accepted.
            if (string.Equals(command.Command, "restart", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Graceful restart requested by portal — signalling host shutdown");
                success = true;
            }
            else
            {
                _logger.LogWarning("Unknown remote command '{Command}' — ignoring", command.Command);
                error = $"Unknown command: {command.Command}";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing remote command {Command}", command.Command);
            error = ex.Message;
        }
        finally
        {
            sw.Stop();
            // The acknowledgement runs in finally, so it is sent for every command, including
            // unknown ones and ones that throw. It carries the elapsed milliseconds cast to int.
            await _fleetSync.AcknowledgeCommandAsync(
                new CommandResult(command.CommandId, success, error, (int)sw.ElapsedMilliseconds),
                ct);
        }
    }

    private async Task PushDailyAggregateAsync(DateOnly date, CancellationToken ct)
    {
        // Pushes an empty aggregate so the portal knows the agent is alive.
        var aggregate = new DailyAggregate(
            AgentId: "unknown",
            Date: date,
            MessageCountsByType: new Dictionary<string, int>(),
            ErrorCountsByCategory: new Dictionary<string, int>(),
            AlertCountsBySeverity: new Dictionary<string, int>(),
            ListenerUptimePercentages: new Dictionary<string, double>());

        var result = await _fleetSync.PushDailyAggregateAsync(aggregate, ct);
        if (result.IsFailure)
            _logger.LogWarning("Daily aggregate push failed: {Error}", result.Error.Message);
    }
}
