/*
 * Stops the local Ollama daemon once on-device AI activity has been idle long enough, and releases
 * it on host shutdown. StartAsync starts a background loop only when idle stopping is enabled and
 * both the timeout and poll interval are positive. On each tick, EvaluateIdleAsync compares the
 * activity monitor's last timestamp with the injected clock. It asks a scoped daemon manager to
 * stop only once the idle window has fully elapsed. StopAsync cancels and awaits that loop, then
 * always asks a fresh scoped manager to release the daemon.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Stops the loopback Ollama daemon when no on-device AI generation has run for the configured
/// idle window (<see cref="OllamaDaemonLifecycleOptions.IdleTimeout"/>), freeing RAM after a
/// last-AI inactivity timer. Only activity recorded by the activity monitor counts.
/// </summary>
public sealed class OllamaDaemonLifecycleService : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOllamaActivityMonitor _activityMonitor;
    private readonly TimeProvider _time;
    private readonly OllamaDaemonLifecycleOptions _options;
    private readonly ILogger<OllamaDaemonLifecycleService> _logger;
    /// <summary>
    /// Stays null when the loop was never started; StopAsync swaps it to null so a repeated stop
    /// skips cancellation and disposal.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private Task? _pollLoop;

    /// <summary>
    /// Creates the service. All dependencies — including the daemon manager resolved per tick
    /// from a scope — are injected.
    /// </summary>
    public OllamaDaemonLifecycleService(
        IServiceScopeFactory scopeFactory,
        IOllamaActivityMonitor activityMonitor,
        TimeProvider time,
        OllamaDaemonLifecycleOptions options,
        ILogger<OllamaDaemonLifecycleService> logger)
    {
        _scopeFactory = scopeFactory;
        _activityMonitor = activityMonitor;
        _time = time;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // If any condition fails, no loop runs, but StopAsync still performs the release.
        if (_options.IdleStopEnabled && _options.IdleTimeout > TimeSpan.Zero && _options.PollInterval > TimeSpan.Zero)
        {
            var cts = new CancellationTokenSource();
            _pollCts = cts;
            var pollToken = cts.Token;
            // The loop's own token controls its lifetime, not the startup token.
            _pollLoop = Task.Run(() => PollLoopAsync(pollToken), CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var pollCts = Interlocked.Exchange(ref _pollCts, null);
        if (pollCts is not null)
        {
            try
            {
                await pollCts.CancelAsync();
            }
            catch (ObjectDisposedException)
            {
            }

            if (_pollLoop is not null)
            {
                try
                {
                    // Awaiting the loop before disposing the source keeps the timer from waiting
                    // on a disposed token.
                    await _pollLoop;
                }
                catch (OperationCanceledException)
                {
                }
            }

            pollCts.Dispose();
        }

        // The release runs whether or not a poll loop existed; an ObjectDisposedException is
        // ignored, and other failures are only logged.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var manager = scope.ServiceProvider.GetRequiredService<IOllamaDaemonManager>();
            await manager.ReleaseAsync(cancellationToken);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama daemon release on shutdown failed");
        }
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        // The first evaluation happens one full interval after start, not immediately.
        using var timer = new PeriodicTimer(_options.PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await EvaluateIdleAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Runs one idle evaluation. Internal so tests can drive a deterministic tick.</summary>
    internal async Task<bool> EvaluateIdleAsync(CancellationToken cancellationToken)
    {
        try
        {
            var lastActivity = _activityMonitor.LastActivityUtc;
            // With no recorded activity there is nothing to measure idleness from, so the daemon
            // is left running.
            if (lastActivity is null)
            {
                return false;
            }

            // With a 10-minute timeout and last activity at 12:00, a tick at 12:09 returns false,
            // while a tick at 12:10 goes on to the stop call.
            if (_time.GetUtcNow() - lastActivity.Value < _options.IdleTimeout)
            {
                return false;
            }

            using var scope = _scopeFactory.CreateScope();
            var manager = scope.ServiceProvider.GetRequiredService<IOllamaDaemonManager>();
            // The manager makes the final decision, and the log line only appears when it reports
            // a stop.
            var stopped = await manager.StopIfIdleAsync(cancellationToken);
            if (stopped)
            {
                _logger.LogInformation(
                    "Stopped idle Ollama daemon after {Minutes:0} min without on-device AI activity",
                    _options.IdleTimeout.TotalMinutes);
            }

            return stopped;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama daemon idle check failed");
            return false;
        }
    }
}
