using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources.Smb;

/// <summary>
/// Polls a folder on an SMB share. Each cycle lists the files matching the glob (oldest first, at
/// most <see cref="SmbShareSourceOptions.MaxFilesPerCycle"/>), reads each one, moves it into the
/// processed subfolder and emits it. A file that cannot be moved is not emitted, so it is picked up
/// again on a later cycle instead of being emitted twice.
/// </summary>
public sealed class SmbShareSource : PolledFolderSource
{
    private readonly SmbShareSourceOptions _options;
    private readonly ISmbFileSystem _fileSystem;
    private readonly ILogger<SmbShareSource> _logger;

    /// <inheritdoc />
    public override string SourceType => "smb_share";

    public SmbShareSource(SmbShareSourceOptions options, ISmbFileSystem fileSystem, ILogger<SmbShareSource> logger)
        : base((options ?? throw new ArgumentNullException(nameof(options))).InterfaceId, options.SharePath,
            options.FileGlob, options.ProcessedSubdir, options.MaxFilesPerCycle, options.PollInterval)
    {
        _options = options;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override Task ConnectAsync(CancellationToken ct) => _fileSystem.ConnectAsync(ct);
    protected override Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct) => _fileSystem.EnsureDirectoryAsync(path, ct);
    protected override IAsyncEnumerable<IPolledFileEntry> ListFilesAsync(string path, string glob, CancellationToken ct) => _fileSystem.ListFilesAsync(path, glob, ct);
    protected override Task<string> ReadFileAsync(string path, CancellationToken ct) => _fileSystem.ReadFileAsync(path, ct);
    protected override Task MoveFileAsync(string from, string to, CancellationToken ct) => _fileSystem.MoveFileAsync(from, to, ct);

    protected override string Join(string folder, string name) =>
        $"{folder.TrimEnd('\\', '/')}\\{name.TrimStart('\\', '/')}";

    protected override IReadOnlyDictionary<string, string> Metadata(string fileName) => new Dictionary<string, string>
    {
        ["file_name"] = fileName,
        ["share_path"] = _options.SharePath,
    };

    protected override void LogPolling(TimeSpan interval) =>
        _logger.LogInformation("SMB source polling {SharePath} for {Glob} every {Interval}s",
            _options.SharePath, _options.FileGlob, interval.TotalSeconds);

    protected override void LogPollFailed(Exception ex) =>
        _logger.LogWarning(ex, "SMB poll of {SharePath} failed", _options.SharePath);

    protected override void LogFileSkipped(Exception ex, string fullPath) =>
        _logger.LogWarning(ex, "SMB file {File} skipped this cycle", fullPath);

    /// <inheritdoc />
    public override ValueTask DisposeAsync() => _fileSystem.DisposeAsync();
}
