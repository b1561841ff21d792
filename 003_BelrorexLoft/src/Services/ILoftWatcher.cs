/*
 * Disposable watcher over one path. It raises FileDetected, exposes whether it is watching and
 * which path, and is started and stopped asynchronously.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Services;

public interface ILoftWatcher : IDisposable
{
    Task StartAsync(string path, LoftProcessingOptions? options = null, CancellationToken cancellationToken = default);
    Task StopAsync();
    bool IsWatching { get; }
    string? WatchedPath { get; }

    event EventHandler<FileDetectedEventArgs>? FileDetected;
}
