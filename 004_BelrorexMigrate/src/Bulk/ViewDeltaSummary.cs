namespace Belrorex.Migrate.Bulk;

/// <summary>Watermarks one source view reached during an incremental export.</summary>
/// <param name="WatermarkColumn">The column the view was bounded by.</param>
/// <param name="HighWaterMark">Latest readable watermark seen, or null when no row had one.</param>
/// <param name="ResumeFrom">Where the next incremental run should start: the earliest failed row, else the
/// high-water mark; null when some watermark values were unreadable and rows cannot be placed.</param>
/// <param name="UnreadableWatermarkValues">Rows whose watermark value could not be read as an instant.</param>
public sealed record ViewDeltaSummary(
    string WatermarkColumn,
    DateTimeOffset? HighWaterMark,
    DateTimeOffset? ResumeFrom,
    long UnreadableWatermarkValues);
