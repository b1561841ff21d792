namespace Belrorex.Core.Domain.Intelligence;

/// <summary>Progress of a model download: the runtime's status line and the bytes done of the current layer.</summary>
public sealed record DownloadProgress
{
    public string Status { get; init; } = string.Empty;
    public long CompletedBytes { get; init; }
    public long TotalBytes { get; init; }

    /// <summary>Percent of the current layer, or null when its size is unknown.</summary>
    public double? Percent => TotalBytes > 0 ? Math.Round(100.0 * CompletedBytes / TotalBytes, 1) : null;
}
