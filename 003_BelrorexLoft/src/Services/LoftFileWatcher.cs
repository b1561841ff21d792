using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Services;

/// <summary>
/// Watches a directory for new HL7/X12 files and automatically processes them.
/// Uses FileSystemWatcher with a debounce for file-lock safety.
/// </summary>
public sealed class LoftFileWatcher : ILoftWatcher, IDisposable
{
    private readonly ILoftProcessor _processor;
    private readonly ILogger<LoftFileWatcher> _logger;
    private FileSystemWatcher? _watcher;
    private CancellationToken _cancellationToken;
    private bool _disposed;

    /// <summary>Debounce interval in ms (reset on each event per file).</summary>
    private const int DebounceMs = 100;

    /// <summary>Maximum retry attempts for locked files.</summary>
    private const int MaxRetries = 3;

    /// <summary>Delay between retries in ms.</summary>
    private const int RetryDelayMs = 200;

    // --- ILoftWatcher ---
    public bool IsWatching => _watcher?.EnableRaisingEvents == true;
    public string? WatchedPath { get; private set; }
    public event EventHandler<FileDetectedEventArgs>? FileDetected;

    /// <summary>Tracks debounce timers per file path.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _debounceTimers = new();

    /// <summary>Current processing options for watched files.</summary>
    private LoftProcessingOptions _options = LoftProcessingOptions.Default;

    /// <summary>File extensions to watch.</summary>
    private static readonly string[] WatchedExtensions = { ".hl7", ".xml", ".x12", ".edi", ".837", ".835" };

    public LoftFileWatcher(
        ILoftProcessor processor,
        ILogger<LoftFileWatcher> logger)
    {
        _processor = processor ?? throw new ArgumentNullException(nameof(processor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Start watching a directory for new files.
    /// </summary>
    /// <param name="path">Directory to watch.</param>
    /// <param name="options">Processing options for detected files.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StartAsync(
        string path,
        LoftProcessingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"Watch directory not found: {path}");
        }

        // Stop any previous watcher and its pending debounces before replacing them.
        if (_watcher is not null)
        {
            StopAsync().GetAwaiter().GetResult();
        }

        // Stored for all later processing and retry delays until StartAsync is called again.
        _cancellationToken = cancellationToken;
        _options = options ?? LoftProcessingOptions.Default;
        WatchedPath = path;

        // Any previous watcher has been stopped above before this field is replaced.
        _watcher = new FileSystemWatcher(path)
        {
            // Watch for new/modified files with known extensions
            NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.LastWrite
                         | NotifyFilters.CreationTime,
            IncludeSubdirectories = false
        };

        // Add one filter per supported extension
        foreach (var ext in WatchedExtensions)
        {
            // Several Filters entries match a file if any one pattern matches.
            _watcher.Filters.Add($"*{ext}");
        }

        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Error += OnWatcherError;

        _watcher.EnableRaisingEvents = true;

        _logger.LogInformation("Loft watcher started on {Path}", path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stop watching and release resources.
    /// </summary>
    public Task StopAsync()
    {
        if (_watcher is not null)
        {
            // Events are disabled before handlers are detached so no new debounce is scheduled
            // during teardown.
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnFileEvent;
            _watcher.Changed -= OnFileEvent;
            _watcher.Error -= OnWatcherError;
            _watcher.Dispose();
            _watcher = null;
        }

        // Cancel all pending debounce timers
        foreach (var timer in _debounceTimers.Values)
        {
            timer.Cancel();
        }
        _debounceTimers.Clear();

        _logger.LogInformation("Loft watcher stopped");
        WatchedPath = null;
        return Task.CompletedTask;
    }

    // =========================================================================
    // FILE EVENT HANDLING
    // =========================================================================

    /// <summary>
    /// Handle file system events with debounce.
    /// </summary>
    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Filter to supported extensions
        if (!WatchedExtensions.Any(ext => e.FullPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Debounce: reset timer for this specific file
        ScheduleDebounced(e.FullPath);
    }

    private void ScheduleDebounced(string filePath)
    {
        // Cancel existing timer for this file (reset debounce window)
        if (_debounceTimers.TryRemove(filePath, out var existing))
        {
            existing.Cancel();
        }

        var cts = new CancellationTokenSource();
        _debounceTimers[filePath] = cts;

        // Fire-and-forget debounce + process
        _ = DebounceAndProcessAsync(filePath, cts.Token);
    }

    private async Task DebounceAndProcessAsync(string filePath, CancellationToken debounceToken)
    {
        try
        {
            // Each newer event for the same path cancels this delay, so processing starts only
            // after 100 ms pass with no further Created/Changed events for the file.
            await Task.Delay(DebounceMs, debounceToken);
        }
        catch (TaskCanceledException)
        {
            return; // Debounce reset by a newer event for this file
        }

        // Removes the entry so a later event for this path starts a fresh debounce. Key-only
        // removal can also drop a newer source registered just after this delay ended.
        _debounceTimers.TryRemove(filePath, out _);

        // Raise event
        FileDetected?.Invoke(this, new FileDetectedEventArgs
        {
            FilePath = filePath,
            DetectedAt = DateTime.UtcNow
        });

        // Process with retry for locked files
        await ProcessWithRetryAsync(filePath);
    }

    private async Task ProcessWithRetryAsync(string filePath)
    {
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            // Only IOException on attempts 1 and 2 loops. Any exception on the last attempt, or
            // any other exception, goes to the general handler and ends processing.
            try
            {
                // The token stored by StartAsync is used here, so cancelling it stops in-flight
                // processing and retry delays.
                var result = await _processor.ProcessFileAsync(filePath, _options, _cancellationToken);

                if (result.IsSuccess)
                {
                    _logger.LogInformation(
                        "Processed {File}: Valid={Valid}, Errors={Errors}",
                        Path.GetFileName(filePath),
                        result.Value!.IsValid,
                        result.Value!.ErrorCount);
                    return;
                }

                // Processing failed (not a lock issue) — log and stop
                _logger.LogWarning(
                    "Processing failed for {File}: {Error}",
                    Path.GetFileName(filePath),
                    result.Error!.Message);
                return;
            }
            catch (IOException) when (attempt < MaxRetries)
            {
                // File still locked — wait and retry
                _logger.LogDebug(
                    "File locked, retry {Attempt}/{Max}: {File}",
                    attempt, MaxRetries, Path.GetFileName(filePath));
                // With MaxRetries = 3 and 200 ms delays, a locked file gets about 400 ms of retry
                // waiting after the 100 ms debounce before it is abandoned.
                await Task.Delay(RetryDelayMs, _cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error processing {File}", Path.GetFileName(filePath));
                return;
            }
        }

        // Reached only when the final attempt's IOException is caught by the filter above and that
        // handler does not return; otherwise every path returns earlier.
        _logger.LogWarning("Exhausted retries for locked file: {File}", Path.GetFileName(filePath));
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        _logger.LogError(e.GetException(), "FileSystemWatcher error");
    }

    // =========================================================================
    // DISPOSE
    // =========================================================================

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops; StopAsync runs only once.
        if (_disposed) return;
        _disposed = true;
        // StopAsync completes synchronously, so blocking on it here does not wait on other work.
        StopAsync().GetAwaiter().GetResult();
    }
}
