/*
 * Watches up to four folders with FileSystemWatcher and turns file events into IngestedMessage
 * records that StreamMessagesAsync yields from an unbounded channel. StreamMessagesAsync must run
 * first: it creates the linked cancellation source, starts the watches, signals Started, then
 * reads the channel until cancelled. Each watcher event goes through a per-folder debounce map
 * keyed by full path, so for any file the last event within 100 ms is the one that emits a
 * message. Only the inbound watch reads file text, retrying locked files; the other stages emit
 * metadata-only messages tagged with their stage. DisposeAsync stops the watchers, cancels pending
 * debounces and the linked token, then completes the channel.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Stages;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Generic folder-triad source: Inbound → Processing → Archive and a parallel Error folder.
/// One instance per configured triad. The four folders may live anywhere on the filesystem
/// (separate roots, separate disks).
/// </summary>
public sealed class FolderTriadSource : IMessageSource, IAsyncDisposable, IHealthCheckable
{
    private readonly FolderTriadOptions _options;
    private readonly ILogger<FolderTriadSource> _logger;
    private readonly Channel<IngestedMessage> _channel;
    private readonly List<FolderWatch> _watches = [];
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Started does not run inline inside
    /// StreamMessagesAsync when TrySetResult fires.
    /// </summary>
    private readonly TaskCompletionSource _startedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null until StreamMessagesAsync links it to the caller's token, and null again after
    /// disposal; channel reads, writes and file reads all observe it.
    /// </summary>
    private CancellationTokenSource? _disposeCts;
    private bool _disposed;

    public Task Started => _startedSignal.Task;

    // Debounce: SFTP and network filesystems (especially Windows shares via SMB) can emit
    // multiple Created/Changed events per operation. Coalesce per file with a short
    // window.
    private const int DebounceMs = 100;
    /// <summary>
    /// A locked inbound file gets at most three read attempts with 200 ms between them, so about
    /// 400 ms of waiting in all.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 200;

    public string SourceType => "folder_triad";

    public FolderTriadSource(FolderTriadOptions options, ILogger<FolderTriadSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        if (string.IsNullOrWhiteSpace(_options.InterfaceId))
            throw new ArgumentException("InterfaceId is required", nameof(options));
        if (string.IsNullOrWhiteSpace(_options.Inbound))
            throw new ArgumentException("Inbound folder is required", nameof(options));

        // Unbounded, so writes from watcher callbacks never wait for space; multiple writers
        // because debounce tasks for different files finish concurrently.
        _channel = Channel.CreateUnbounded<IngestedMessage>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = false,
        });
    }

    public Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        // Only Inbound must exist; an optional folder left unset counts as healthy, but one that
        // is set and missing makes the whole check false.
        var healthy = Directory.Exists(_options.Inbound)
            && (_options.Processing is null || Directory.Exists(_options.Processing))
            && (_options.Error is null || Directory.Exists(_options.Error))
            && (_options.Archive is null || Directory.Exists(_options.Archive));
        return Task.FromResult(healthy);
    }

    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Directory.Exists(_options.Inbound))
            throw new DirectoryNotFoundException($"Inbound folder not found: {_options.Inbound}");

        // Cancelling the caller's token or disposing the source ends the ReadAllAsync loop below.
        _disposeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        StartWatch(_options.Inbound, InterfaceStage.Received, readContent: true);
        if (_options.Processing is not null)
            StartWatch(_options.Processing, InterfaceStage.InProcess, readContent: false);
        if (_options.Archive is not null)
            StartWatch(_options.Archive, InterfaceStage.Processed, readContent: false);
        if (_options.Error is not null)
            StartWatch(_options.Error, InterfaceStage.Failed, readContent: false);

        _logger.LogInformation(
            "FolderTriadSource started for {Interface}: In={In} Processing={Proc} Archive={Arc} Error={Err}",
            _options.InterfaceId, _options.Inbound, _options.Processing, _options.Archive, _options.Error);
        // TrySetResult rather than SetResult, so a second enumeration does not throw here.
        _startedSignal.TrySetResult();

        await foreach (var msg in _channel.Reader.ReadAllAsync(_disposeCts.Token))
            yield return msg;
    }

    private void StartWatch(string path, InterfaceStage stage, bool readContent)
    {
        // A missing folder is only logged; nothing here re-checks it, so a folder created after
        // streaming starts gets no watch.
        if (!Directory.Exists(path))
        {
            _logger.LogWarning("Folder for stage {Stage} does not exist (yet): {Path}", stage, path);
            return;
        }

        var watcher = new FileSystemWatcher(path, _options.FileFilter)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
        };

        var watch = new FolderWatch(path, stage, readContent, watcher, new ConcurrentDictionary<string, CancellationTokenSource>());
        _watches.Add(watch);

        // Created, Renamed and Changed all feed the same debounce, so a create followed by several
        // writes yields one message; Renamed reports the new path.
        watcher.Created += (_, e) => ScheduleDebounced(watch, e.FullPath);
        watcher.Renamed += (_, e) => ScheduleDebounced(watch, e.FullPath);
        watcher.Changed += (_, e) => ScheduleDebounced(watch, e.FullPath);
        watcher.Error += (_, e) =>
            _logger.LogError(e.GetException(), "FolderTriadSource watch error at {Path}", path);

        watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Example: Created at 0 ms then Changed at 40 ms cancels the first delay, and the second delay
    /// ends at 140 ms, emitting a single message.
    /// </summary>
    private void ScheduleDebounced(FolderWatch watch, string filePath)
    {
        if (watch.Debounce.TryRemove(filePath, out var existing))
            existing.Cancel();

        var cts = new CancellationTokenSource();
        watch.Debounce[filePath] = cts;
        // Fire-and-forget; the task catches its own cancellation.
        _ = DebounceAndEmitAsync(watch, filePath, cts.Token);
    }

    private async Task DebounceAndEmitAsync(FolderWatch watch, string filePath, CancellationToken debounceToken)
    {
        try { await Task.Delay(DebounceMs, debounceToken); }
        catch (TaskCanceledException) { return; }

        watch.Debounce.TryRemove(filePath, out _);

        var fileName = Path.GetFileName(filePath);
        var content = watch.ReadContent ? await ReadWithRetryAsync(filePath) : string.Empty;

        // Null content on the inbound stage means the file vanished, stayed locked, the read was
        // cancelled or failed, so no message is sent; other stages skip reading and carry empty
        // content.
        if (watch.ReadContent && content is null)
            return;

        var metadata = new Dictionary<string, string>
        {
            ["file_name"] = fileName,
            ["folder"] = watch.Path,
            ["stage"] = watch.Stage.ToString(),
        };

        var message = new IngestedMessage(
            InterfaceId: _options.InterfaceId,
            RawContent: content ?? string.Empty,
            SourceType: SourceType,
            FilePath: filePath,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: metadata)
        {
            Stage = watch.Stage,
        };

        try
        {
            // After disposal the token is cancelled, and the resulting exception is swallowed, so
            // late events are dropped silently.
            await _channel.Writer.WriteAsync(message, _disposeCts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException) { }
    }

    private async Task<string?> ReadWithRetryAsync(string filePath)
    {
        var linkedToken = _disposeCts?.Token ?? CancellationToken.None;
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                return await File.ReadAllTextAsync(filePath, linkedToken);
            }
            catch (FileNotFoundException)
            {
                return null; // raced with a sweep — treat as skip
            }
            catch (IOException) when (attempt < MaxRetries)
            {
                // On the third attempt the when filter is false, so an IOException falls to the
                // general catch below and is logged as unexpected.
                _logger.LogDebug("File locked, retry {Attempt}/{Max}: {File}", attempt, MaxRetries, Path.GetFileName(filePath));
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

        _logger.LogWarning("Exhausted retries for locked file: {File}", Path.GetFileName(filePath));
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Makes a repeated call a no-op.
        if (_disposed) return;
        _disposed = true;

        foreach (var watch in _watches)
        {
            // Events are turned off before disposal so no new debounce tasks start while the
            // pending ones are cancelled.
            watch.Watcher.EnableRaisingEvents = false;
            watch.Watcher.Dispose();
            foreach (var cts in watch.Debounce.Values)
                cts.Cancel();
            watch.Debounce.Clear();
        }
        _watches.Clear();

        if (_disposeCts is not null)
        {
            // Cancelling stops the consumer's ReadAllAsync and any in-flight reads or channel
            // writes using this token.
            await _disposeCts.CancelAsync();
            _disposeCts.Dispose();
            _disposeCts = null;
        }

        // TryComplete tolerates an already completed writer; readers not cancelled then see the
        // end of the stream.
        _channel.Writer.TryComplete();
    }

    /// <summary>
    /// One per folder that existed when watching started; Debounce maps each full file path to the
    /// source that cancels its pending delay.
    /// </summary>
    private sealed record FolderWatch(
        string Path,
        InterfaceStage Stage,
        bool ReadContent,
        FileSystemWatcher Watcher,
        ConcurrentDictionary<string, CancellationTokenSource> Debounce);
}
