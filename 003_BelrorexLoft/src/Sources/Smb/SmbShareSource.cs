using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources.Smb;

/// <summary>
/// Polls a folder on an SMB share. Each cycle lists the files matching the glob (oldest first, at
/// most <see cref="SmbShareSourceOptions.MaxFilesPerCycle"/>), reads each one, moves it into the
/// processed subfolder and emits it. A file that cannot be moved is not emitted, so it is picked up
/// again on a later cycle instead of being emitted twice.
/// </summary>
public sealed class SmbShareSource : IMessageSource, IHealthCheckable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

    private readonly SmbShareSourceOptions _options;
    private readonly ISmbFileSystem _fileSystem;
    private readonly ILogger<SmbShareSource> _logger;
    private volatile bool _lastCycleSucceeded = true;

    /// <inheritdoc />
    public string SourceType => "smb_share";

    public SmbShareSource(SmbShareSourceOptions options, ISmbFileSystem fileSystem, ILogger<SmbShareSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<bool> CheckHealthAsync(CancellationToken ct) => Task.FromResult(_lastCycleSucceeded);

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var interval = _options.PollInterval ?? DefaultPollInterval;
        _logger.LogInformation("SMB source polling {SharePath} for {Glob} every {Interval}s",
            _options.SharePath, _options.FileGlob, interval.TotalSeconds);

        while (!ct.IsCancellationRequested)
        {
            IReadOnlyList<IngestedMessage> batch;
            try
            {
                batch = await PollOnceAsync(ct);
                _lastCycleSucceeded = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                yield break;
            }
            catch (Exception ex)
            {
                _lastCycleSucceeded = false;
                _logger.LogWarning(ex, "SMB poll of {SharePath} failed", _options.SharePath);
                batch = [];
            }

            foreach (var message in batch)
                yield return message;

            try
            {
                await Task.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
        }
    }

    private async Task<IReadOnlyList<IngestedMessage>> PollOnceAsync(CancellationToken ct)
    {
        await _fileSystem.ConnectAsync(ct);
        var processedFolder = Join(_options.SharePath, _options.ProcessedSubdir);
        if (!await _fileSystem.EnsureDirectoryAsync(processedFolder, ct))
            throw new InvalidOperationException($"Processed folder '{processedFolder}' could not be created");

        var entries = new List<SmbFileEntry>();
        await foreach (var entry in _fileSystem.ListFilesAsync(_options.SharePath, _options.FileGlob, ct))
            entries.Add(entry);

        var messages = new List<IngestedMessage>();
        foreach (var entry in entries.OrderBy(e => e.LastModified).Take(_options.MaxFilesPerCycle))
        {
            string content;
            try
            {
                content = await _fileSystem.ReadFileAsync(entry.FullPath, ct);
                await _fileSystem.MoveFileAsync(entry.FullPath, Join(processedFolder, entry.Name), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "SMB file {File} skipped this cycle", entry.FullPath);
                continue;
            }

            messages.Add(new IngestedMessage(
                InterfaceId: _options.InterfaceId,
                RawContent: content,
                SourceType: SourceType,
                FilePath: entry.FullPath,
                ReceivedAt: DateTimeOffset.UtcNow,
                Metadata: new Dictionary<string, string>
                {
                    ["file_name"] = entry.Name,
                    ["share_path"] = _options.SharePath,
                }));
        }

        return messages;
    }

    private static string Join(string folder, string name) =>
        $"{folder.TrimEnd('\\', '/')}\\{name.TrimStart('\\', '/')}";

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _fileSystem.DisposeAsync();
}
