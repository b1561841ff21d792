namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Configuration for the file-watcher source.
/// </summary>
public record FileWatcherSourceOptions(
    string WatchPath,
    string InterfaceId = "file-watcher-default",
    string FileFilter = "*.hl7");
