using System.Runtime.CompilerServices;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources;

/// <summary>
/// Polls a remote folder. Each cycle lists the files matching the glob (oldest first, at most the
/// per-cycle cap), reads each one, moves it into the processed subfolder and emits it. A file that
/// cannot be moved is not emitted, so it is picked up again on a later cycle instead of being
/// emitted twice. The SFTP and SMB sources pass their settings in and supply the file system calls
/// and their log lines.
/// </summary>
public abstract class PolledFolderSource : IMessageSource, IHealthCheckable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

    private readonly string _interfaceId;
    private readonly string _folder;
    private readonly string _fileGlob;
    private readonly string _processedSubdir;
    private readonly int _maxFilesPerCycle;
    private readonly TimeSpan _pollInterval;
    private volatile bool _lastCycleSucceeded = true;

    /// <param name="interfaceId">Loft interface id every message is stamped with.</param>
    /// <param name="folder">The polled folder.</param>
    /// <param name="fileGlob">File glob listed in <paramref name="folder"/>.</param>
    /// <param name="processedSubdir">Subfolder of <paramref name="folder"/> that read files are moved into.</param>
    /// <param name="maxFilesPerCycle">Cap on how many files one cycle handles.</param>
    /// <param name="pollInterval">Poll interval override; 30 seconds when null.</param>
    protected PolledFolderSource(
        string interfaceId, string folder, string fileGlob, string processedSubdir, int maxFilesPerCycle, TimeSpan? pollInterval)
    {
        _interfaceId = interfaceId;
        _folder = folder;
        _fileGlob = fileGlob;
        _processedSubdir = processedSubdir;
        _maxFilesPerCycle = maxFilesPerCycle;
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <inheritdoc />
    public abstract string SourceType { get; }

    protected abstract Task ConnectAsync(CancellationToken ct);

    protected abstract Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct);

    protected abstract IAsyncEnumerable<IPolledFileEntry> ListFilesAsync(string path, string glob, CancellationToken ct);

    protected abstract Task<string> ReadFileAsync(string path, CancellationToken ct);

    protected abstract Task MoveFileAsync(string from, string to, CancellationToken ct);

    /// <summary>Joins a folder and a name with the file system's separator.</summary>
    protected abstract string Join(string folder, string name);

    /// <summary>Metadata stamped on the message read from the file named <paramref name="fileName"/>.</summary>
    protected abstract IReadOnlyDictionary<string, string> Metadata(string fileName);

    protected abstract void LogPolling(TimeSpan interval);

    protected abstract void LogPollFailed(Exception ex);

    protected abstract void LogFileSkipped(Exception ex, string fullPath);

    /// <inheritdoc />
    public abstract ValueTask DisposeAsync();

    /// <inheritdoc />
    public Task<bool> CheckHealthAsync(CancellationToken ct) => Task.FromResult(_lastCycleSucceeded);

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        LogPolling(_pollInterval);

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
                LogPollFailed(ex);
                batch = [];
            }

            foreach (var message in batch)
                yield return message;

            try
            {
                await Task.Delay(_pollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
        }
    }

    private async Task<IReadOnlyList<IngestedMessage>> PollOnceAsync(CancellationToken ct)
    {
        await ConnectAsync(ct);
        var processedFolder = Join(_folder, _processedSubdir);
        if (!await EnsureDirectoryAsync(processedFolder, ct))
            throw new InvalidOperationException($"Processed folder '{processedFolder}' could not be created");

        var entries = new List<IPolledFileEntry>();
        await foreach (var entry in ListFilesAsync(_folder, _fileGlob, ct))
            entries.Add(entry);

        var messages = new List<IngestedMessage>();
        foreach (var entry in entries.OrderBy(e => e.LastModified).Take(_maxFilesPerCycle))
        {
            string content;
            try
            {
                content = await ReadFileAsync(entry.FullPath, ct);
                await MoveFileAsync(entry.FullPath, Join(processedFolder, entry.Name), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogFileSkipped(ex, entry.FullPath);
                continue;
            }

            messages.Add(new IngestedMessage(
                InterfaceId: _interfaceId,
                RawContent: content,
                SourceType: SourceType,
                FilePath: entry.FullPath,
                ReceivedAt: DateTimeOffset.UtcNow,
                Metadata: Metadata(entry.Name)));
        }

        return messages;
    }
}
