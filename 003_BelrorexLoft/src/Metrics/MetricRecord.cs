namespace Belrorex.Loft.Metrics;

/// <summary>
/// One ingestion outcome queued by <see cref="BatchingMetricsWriter"/> and written in a batch by
/// <see cref="SqliteLoftMetricsStore.WriteBatchAsync"/>: a success, or an error carrying its count.
/// </summary>
public record MetricRecord(
    string FilePath,
    string? MessageType,
    string? InterfaceId,
    bool IsError,
    int ErrorCount);
