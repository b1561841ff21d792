namespace Belrorex.Loft.Partners;

/// <summary>
/// A bucket of per-partner hourly metrics.
/// </summary>
/// <param name="HourBucket">ISO-style hour bucket string (<c>yyyy-MM-dd HH:00</c>).</param>
/// <param name="MessagesProcessed">Total messages received in this hour.</param>
/// <param name="Errors">Messages that ended up in the error state.</param>
/// <param name="Successes">Messages processed without error.</param>
/// <param name="LastMessageAt">Most recent message timestamp in this bucket.</param>
public record PartnerMetricsBucket(
    string HourBucket,
    long MessagesProcessed,
    long Errors,
    long Successes,
    DateTimeOffset? LastMessageAt);
