using System.Runtime.CompilerServices;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources;

/// <summary>
/// Polls a remote folder. Each cycle lists the files matching the glob (oldest first, at most
/// <see cref="MaxFilesPerCycle"/>), reads each one, moves it into the processed subfolder and emits
/// it. A file that cannot be moved is not emitted, so it is picked up again on a later cycle instead
/// of being emitted twice. The SFTP and SMB sources supply the file system calls, their settings and
/// their log lines.
/// </summary>
/// <typeparam name="TEntry">The file system's listed file entry.</typeparam>
public abstract class PolledFolderSource<TEntry> : IMessageSource, IHealthCheckable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

    private volatile bool _lastCycleSucceeded = true;

    /// <inheritdoc />
    public abstract string SourceType { get; }

    /// <summary>Loft interface id every message is stamped with.</summary>
    protected abstract string InterfaceId { get; }

    /// <summary>The polled folder.</summary>
    protected abstract string Folder { get; }

    /// <summary>File glob listed in <see cref="Folder"/>.</summary>
    protected abstract string FileGlob { get; }

    /// <summary>Subfolder of <see cref="Folder"/> that read files are moved into.</summary>
    protected abstract string ProcessedSubdir { get; }

    /// <summary>Cap on how many files one cycle handles.</summary>
    protected abstract int MaxFilesPerCycle { get; }

    /// <summary>Poll interval override; 30 seconds when null.</summary>
    protected abstract TimeSpan? PollInterval { get; }

    protected abstract Task ConnectAsync(CancellationToken ct);

    protected abstract Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct);

    protected abstract IAsyncEnumerable<TEntry> ListFilesAsync(string path, string glob, CancellationToken ct);

    protected abstract Task<string> ReadFileAsync(string path, CancellationToken ct);

    protected abstract Task MoveFileAsync(string from, string to, CancellationToken ct);

    /// <summary>The entry's full path, its file name and its last write time.</summary>
    protected abstract (string FullPath, string Name, DateTimeOffset LastModified) Describe(TEntry entry);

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
        var interval = PollInterval ?? DefaultPollInterval;
        LogPolling(interval);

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
        await ConnectAsync(ct);
        var processedFolder = Join(Folder, ProcessedSubdir);
        if (!await EnsureDirectoryAsync(processedFolder, ct))
            throw new InvalidOperationException($"Processed folder '{processedFolder}' could not be created");

        var entries = new List<(string FullPath, string Name, DateTimeOffset LastModified)>();
        await foreach (var entry in ListFilesAsync(Folder, FileGlob, ct))
            entries.Add(Describe(entry));

        var messages = new List<IngestedMessage>();
        foreach (var entry in entries.OrderBy(e => e.LastModified).Take(MaxFilesPerCycle))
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
                InterfaceId: InterfaceId,
                RawContent: content,
                SourceType: SourceType,
                FilePath: entry.FullPath,
                ReceivedAt: DateTimeOffset.UtcNow,
                Metadata: Metadata(entry.Name)));
        }

        return messages;
    }
}
