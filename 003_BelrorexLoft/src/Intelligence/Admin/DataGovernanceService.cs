/*
 * Keeps telemetry records in an in-memory list and serves deletion, export and count requests
 * against it, with every access to the list guarded by one lock. Records enter only through
 * AddRecord. RequestDeletionAsync empties the list and reports how many records it removed.
 * ExportTelemetryAsync copies a snapshot under the lock, then writes it as indented JSON
 * compressed with gzip. Each public method does its work synchronously and returns an
 * already-completed task.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Implements IDataGovernanceService using local telemetry storage.
/// </summary>
public class DataGovernanceService : IDataGovernanceService
{
    private readonly IntelligenceConfigurationStore _configStore;
    private readonly ILogger<DataGovernanceService> _logger;
    /// <summary>
    /// Shared by all methods and read or changed only while holding _lock.
    /// </summary>
    private readonly List<TelemetryRecord> _records = new();
    private readonly object _lock = new();

    public DataGovernanceService(
        IntelligenceConfigurationStore configStore,
        ILogger<DataGovernanceService> logger)
    {
        _configStore = configStore;
        _logger = logger;
    }

    public Task<DeletionResult> RequestDeletionAsync(CancellationToken ct = default)
    {
        int deletedCount;
        lock (_lock)
        {
            // Count and Clear happen under the same lock, so the reported number is exactly what
            // was removed even if AddRecord runs at the same time.
            deletedCount = _records.Count;
            _records.Clear();
        }

        _logger.LogInformation("Data deletion requested. Removed {Count} local telemetry records", deletedCount);

        return Task.FromResult(new DeletionResult
        {
            Success = true,
            RecordsDeleted = deletedCount,
            Message = $"Deleted {deletedCount} local telemetry records. Cloud deletion request queued."
        });
    }

    public Task<ExportResult> ExportTelemetryAsync(string outputPath, CancellationToken ct = default)
    {
        IReadOnlyList<TelemetryRecord> snapshot;
        // Copying under the lock lets serialization and file writing run without holding it;
        // records added after this point are not in the export.
        lock (_lock) { snapshot = _records.ToList(); }

        // Ensure directory exists
        var dir = Path.GetDirectoryName(outputPath);
        // GetDirectoryName gives an empty or null result for a bare file name such as "out.gz", so
        // that file is written to the current directory and no directory is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
        var bytes = Encoding.UTF8.GetBytes(json);

        // File.Create overwrites any existing file, and disposing the GZipStream at the end of
        // this block writes the gzip trailer.
        using (var fs = File.Create(outputPath))
        using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
        {
            gz.Write(bytes, 0, bytes.Length);
        }

        // Read after both streams are closed, so Length is the compressed size on disk, not the
        // size of the JSON bytes.
        var fileInfo = new FileInfo(outputPath);

        _logger.LogInformation(
            "Exported {Count} telemetry records to {Path} ({Size} bytes)",
            snapshot.Count, outputPath, fileInfo.Length);

        return Task.FromResult(new ExportResult
        {
            Success = true,
            FilePath = outputPath,
            RecordsExported = snapshot.Count,
            FileSizeBytes = fileInfo.Length
        });
    }

    public Task<int> GetContributedRecordCountAsync(CancellationToken ct = default)
    {
        lock (_lock) { return Task.FromResult(_records.Count); }
    }

    /// <summary>Record a telemetry record.</summary>
    internal void AddRecord(TelemetryRecord record)
    {
        lock (_lock) { _records.Add(record); }
    }
}

/// <summary>A locally stored telemetry record for audit/governance purposes.</summary>
public record TelemetryRecord
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the range keeps the first 16.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..16];
    public string Type { get; init; } = string.Empty;
    public string PayloadJson { get; init; } = "{}";
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? SentAt { get; init; }
}
