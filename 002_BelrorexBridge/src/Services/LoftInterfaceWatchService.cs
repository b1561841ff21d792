using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Services;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Runs a Loft file watcher (<see cref="ILoftWatcher"/>) on the folder of every active file-watch
/// interface that <see cref="ILoftInterfaceManager"/> lists, so a file dropped there is processed as
/// in service mode: validated, its metrics recorded and, when a rule fails, an alert raised.
/// The interface manager only records an interface's status; this service follows it, starting a
/// watcher when an interface turns active and stopping it when the interface is stopped, moved to
/// another folder or profile, or removed.
/// </summary>
public sealed class LoftInterfaceWatchService(
    IServiceScopeFactory scopeFactory,
    ILoftInterfaceManager interfaceManager,
    ILogger<LoftInterfaceWatchService> logger)
    : BackgroundService
{
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(5);

    /// <summary>Running watchers by interface id; each holds the scope its watcher and processor live in.</summary>
    private readonly Dictionary<string, RunningWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Interfaces whose folder could not be watched, so the warning is logged once, not every round.</summary>
    private readonly HashSet<string> _unavailable = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await ReconcileAsync(stoppingToken);
                await Task.Delay(ReconcileInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host is stopping.
        }
        finally
        {
            foreach (var (id, running) in _watchers.ToList())
                await StopWatcherAsync(id, running);
        }
    }

    /// <summary>
    /// Brings the running watchers in line with the interfaces the manager lists now.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<InterfaceResponse> interfaces;
        try
        {
            interfaces = await interfaceManager.ListAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not list Loft interfaces; watchers left as they are until the next round");
            return;
        }

        var wanted = new Dictionary<string, InterfaceResponse>(StringComparer.OrdinalIgnoreCase);
        foreach (var iface in interfaces.Where(i => i.Status == "active" && i.SourceKind == "file_watcher"))
            wanted[iface.Id] = iface;

        foreach (var (id, running) in _watchers.ToList())
        {
            if (!wanted.TryGetValue(id, out var iface)
                || running.DirectoryPath != iface.DirectoryPath
                || running.ProfileName != iface.ProfileName)
            {
                await StopWatcherAsync(id, running);
            }
        }

        _unavailable.IntersectWith(wanted.Keys);
        foreach (var iface in wanted.Values.Where(i => !_watchers.ContainsKey(i.Id)))
            await StartWatcherAsync(iface, cancellationToken);
    }

    private async Task StartWatcherAsync(InterfaceResponse iface, CancellationToken cancellationToken)
    {
        var scope = scopeFactory.CreateAsyncScope();
        try
        {
            var watcher = scope.ServiceProvider.GetRequiredService<ILoftWatcher>();
            await watcher.StartAsync(
                iface.DirectoryPath,
                LoftProcessingOptions.Default with { ProfileName = iface.ProfileName },
                cancellationToken);
            _watchers[iface.Id] = new RunningWatcher(scope, watcher, iface.DirectoryPath, iface.ProfileName);
            _unavailable.Remove(iface.Id);
            logger.LogInformation("Watching {Path} for Loft interface {Id}", iface.DirectoryPath, iface.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await scope.DisposeAsync();
            if (_unavailable.Add(iface.Id))
                logger.LogWarning("Cannot watch {Path} for Loft interface {Id}: {Reason}", iface.DirectoryPath, iface.Id, ex.Message);
        }
    }

    private async Task StopWatcherAsync(string id, RunningWatcher running)
    {
        _watchers.Remove(id);
        await running.Watcher.StopAsync();
        await running.Scope.DisposeAsync();
        logger.LogInformation("Stopped watching {Path} for Loft interface {Id}", running.DirectoryPath, id);
    }

    private sealed record RunningWatcher(AsyncServiceScope Scope, ILoftWatcher Watcher, string DirectoryPath, string? ProfileName);
}
