using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources.Sftp;

/// <summary>
/// Polls a folder on an SFTP server. Each cycle lists the files matching the glob (oldest first, at
/// most <see cref="SftpSourceOptions.MaxFilesPerCycle"/>), reads each one, moves it into the
/// processed subfolder and emits it. A file that cannot be moved is not emitted, so it is picked up
/// again on a later cycle instead of being emitted twice.
/// </summary>
public sealed class SftpSource : IMessageSource, IHealthCheckable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

    private readonly SftpSourceOptions _options;
    private readonly ISftpFileSystem _fileSystem;
    private readonly ILogger<SftpSource> _logger;
    private volatile bool _lastCycleSucceeded = true;

    /// <inheritdoc />
    public string SourceType => "sftp";

    public SftpSource(SftpSourceOptions options, ISftpFileSystem fileSystem, ILogger<SftpSource> logger)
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
        _logger.LogInformation("SFTP source polling {Host}:{RemotePath} for {Glob} every {Interval}s",
            _options.Host, _options.RemotePath, _options.FileGlob, interval.TotalSeconds);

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
                _logger.LogWarning(ex, "SFTP poll of {Host}:{RemotePath} failed", _options.Host, _options.RemotePath);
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
        var processedFolder = Join(_options.RemotePath, _options.ProcessedSubdir);
        if (!await _fileSystem.EnsureDirectoryAsync(processedFolder, ct))
            throw new InvalidOperationException($"Processed folder '{processedFolder}' could not be created");

        var entries = new List<SftpFileEntry>();
        await foreach (var entry in _fileSystem.ListFilesAsync(_options.RemotePath, _options.FileGlob, ct))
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
                _logger.LogWarning(ex, "SFTP file {File} skipped this cycle", entry.FullPath);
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
                    ["remote_host"] = _options.Host,
                }));
        }

        return messages;
    }

    private static string Join(string folder, string name) =>
        $"{folder.TrimEnd('/')}/{name.TrimStart('/')}";

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _fileSystem.DisposeAsync();
}
