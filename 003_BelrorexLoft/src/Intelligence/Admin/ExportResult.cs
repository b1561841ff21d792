namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Result of an export operation.
/// </summary>
public record ExportResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when no path is set.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    public int RecordsExported { get; init; }
    public long FileSizeBytes { get; init; }
}
