using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// File system message source with debounce and file lock retry.
/// 
/// IMPORTANT lifecycle notes:
///   - FileSystemWatcher events fire on a thread-pool thread.
///   - DisposeAsync detaches the watcher's handlers and stops raising events
///     before disposing it.
///   - All debounce timers hold their own CancellationTokenSource; disposing the
///     source also cancels any orphaned timers.
/// </summary>
public sealed class FileWatcherSource : IMessageSource, IAsyncDisposable, IHealthCheckable
{
    private readonly FileWatcherSourceOptions _options;
    private readonly ILogger<FileWatcherSource> _logger;
    private readonly Channel<IngestedMessage> _channel;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounceTimers = new();
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _disposeCts;
    private bool _disposed;

    private const int DebounceMs = 100;
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 200;

    public string SourceType => "file_watcher";

    public Task<bool> CheckHealthAsync(CancellationToken ct)
        => Task.FromResult(Directory.Exists(_options.WatchPath));

    public FileWatcherSource(FileWatcherSourceOptions options, ILogger<FileWatcherSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger  = logger  ?? throw new ArgumentNullException(nameof(logger));
        _channel = Channel.CreateUnbounded<IngestedMessage>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = false
        });
    }

    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Checked only when enumeration starts; calling again on a live instance replaces the
        // watcher and token source.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!Directory.Exists(_options.WatchPath))
            throw new DirectoryNotFoundException($"Watch directory not found: {_options.WatchPath}");

        // Linked to the caller's token, so either caller cancellation or disposal ends the read
        // loop and aborts pending reads and writes.
        _disposeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        StartWatcher();

        // Drain the channel until the linked token cancels
        await foreach (var message in _channel.Reader.ReadAllAsync(_disposeCts.Token))
        {
            yield return message;
        }
    }

    private void StartWatcher()
    {
        var filter = _options.FileFilter;
        var path   = _options.WatchPath;

        _watcher = new FileSystemWatcher(path, filter)
        {
            NotifyFilter         = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
            EnableRaisingEvents  = false   // set after event handlers are attached
        };

        // Attach handlers before enabling
        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Error   += OnWatcherError;
        // Enabled only after all handlers are attached, so no early event is missed.
        _watcher.EnableRaisingEvents = true;

        _logger.LogInformation(
            "FileWatcherSource started on {Path} with filter {Filter}",
            path, filter);
    }

    // Event fires on a FileSystemWatcher worker thread.
    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        ScheduleDebounced(e.FullPath);
    }

    private void ScheduleDebounced(string filePath)
    {
        // Cancel any pending debounce for this path
        if (_debounceTimers.TryRemove(filePath, out var existing))
        {
            existing.Cancel();
        }

        var timerCts = new CancellationTokenSource();
        _debounceTimers[filePath] = timerCts;

        // Run the debounce loop in a Task — never in the event callback itself
        _ = DebounceAndReadAsync(filePath, timerCts.Token);
    }

    /// <summary>
    /// Runs detached from the watcher callback, so every exception must be handled here; an
    /// unobserved fault would otherwise be lost silently.
    /// </summary>
    private async Task DebounceAndReadAsync(string filePath, CancellationToken debounceToken)
    {
        try
        {
            // Each new event for the same path cancels this delay, so a burst of writes yields one
            // read about 100 ms after the last event.
            await Task.Delay(DebounceMs, debounceToken);
        }
        catch (TaskCanceledException)
        {
            return; // debounce cancelled by another event — new timer scheduled
        }

        // Drops the entry before reading so a later event for the same path starts a fresh
        // debounce instead of cancelling this read.
        _debounceTimers.TryRemove(filePath, out _);

        var content = await ReadWithRetryAsync(filePath);
        // Null means the read was cancelled, failed, or ran out of retries; the file is skipped
        // with no message.
        if (content is null) return;

        var message = new IngestedMessage(
            InterfaceId: _options.InterfaceId,
            RawContent: content,
            SourceType: SourceType,
            FilePath: filePath,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: new Dictionary<string, string>
            {
                ["file_name"] = Path.GetFileName(filePath)
            });

        try
        {
            // The channel is unbounded, so this only waits or throws when the token is cancelled
            // or the writer has been completed.
            await _channel.Writer.WriteAsync(
                message,
                _disposeCts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Disposed while writing — silently discard
        }
    }

    private async Task<string?> ReadWithRetryAsync(string filePath)
    {
        var linkedToken = _disposeCts?.Token ?? CancellationToken.None;

        // Three attempts with 200 ms between them, so a file held locked for roughly 400 ms or
        // more is given up on.
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                return await File.ReadAllTextAsync(filePath, linkedToken);
            }
            catch (IOException) when (attempt < MaxRetries)
            {
                _logger.LogDebug(
                    "File locked, retry {Attempt}/{Max}: {File}",
                    attempt, MaxRetries, Path.GetFileName(filePath));

                // A cancellation during this delay is not caught by the sibling handlers and
                // propagates out of this method to the caller.
                await Task.Delay(RetryDelayMs, linkedToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error reading {File}", Path.GetFileName(filePath));
                return null;
            }
        }

        // Reached only if every attempt ends in a filtered-out exception; with the current
        // handlers each attempt returns or retries.
        _logger.LogWarning("Exhausted retries for locked file: {File}", Path.GetFileName(filePath));
        return null;
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        _logger.LogError(e.GetException(), "FileSystemWatcher error in FileWatcherSource");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // 1. Stop watcher first so no new callbacks fire after we start disposing
        if (_watcher is not null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnFileEvent;
            _watcher.Changed -= OnFileEvent;
            _watcher.Error   -= OnWatcherError;
            _watcher.Dispose();
            _watcher = null;
        }

        // 2. Cancel all pending debounce timers
        foreach (var cts in _debounceTimers.Values)
        {
            cts.Cancel();
        }
        _debounceTimers.Clear();

        // 3. Complete the channel writer (causes reader loop to exit after draining)
        _channel.Writer.TryComplete();

        // 4. Cancel the linked token — unblocks The ReadAllAsync loop in StreamMessagesAsync
        if (_disposeCts is not null)
        {
            // Cancelled after the watcher is detached and timers are stopped, so nothing new is
            // scheduled once the reader loop unblocks.
            await _disposeCts.CancelAsync();
            _disposeCts.Dispose();
            _disposeCts = null;
        }
    }
}
