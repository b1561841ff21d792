namespace Belrorex.Loft.Collection;

/// <summary>
/// An immutable description of an ingestion buffer's condition at an instant, for operational reporting.
/// </summary>
public sealed record CollectionBufferState(
    int Capacity,
    int Depth,
    long Enqueued,
    long Dropped,
    int HighWaterMark,
    DateTimeOffset? FirstDropAt,
    DateTimeOffset? LastDropAt)
{
    /// <summary>
    /// Derived from the count alone; the drop timestamps are not consulted.
    /// </summary>
    public bool HasLoss => Dropped > 0;

    /// <summary>
    /// Non-positive capacity yields 0 instead of dividing by zero. Otherwise it is the fraction
    /// filled: Depth 30 of Capacity 120 gives 0.25.
    /// </summary>
    public double Utilization => Capacity > 0 ? (double)Depth / Capacity : 0d;
}

/// <summary>
/// The operator inputs to a collection capacity estimate. Every number here is a stated assumption.
/// </summary>
/// <param name="BytesPerPoint">
/// The amortised cost of one persisted reading across the raw row and every indexed column, in bytes.
/// </param>
/// <param name="StorageCostPerGigabyteMonth">What storage costs per gigabyte per month.</param>
public sealed record CollectionCapacityInputs(
    int BytesPerPoint = 48,
    double PointsPerIdentityPerMinute = 1d,
    int RawRetentionDays = 7,
    int HourlyRetentionDays = 90,
    int DailyRetentionDays = 365,
    decimal StorageCostPerGigabyteMonth = 0m);

/// <summary>
/// The result of a capacity estimate: what a given fleet and retention policy would occupy.
/// </summary>
public sealed record CollectionCapacityEstimate(
    long LiveIdentities,
    long PointsPerDay,
    long RawBytes,
    long HourlyBytes,
    long DailyBytes,
    long TotalBytes,
    decimal MonthlyStorageCost)
{
    /// <summary>
    /// Binary units, so 2,147,483,648 bytes gives 2.0. Converting to double on the first division
    /// keeps the fraction that long division would truncate.
    /// </summary>
    public double TotalGibibytes => TotalBytes / 1024d / 1024d / 1024d;
}

/// <summary>
/// The timestamps of one observation, carried explicitly instead of being reconstructed field by field.
/// </summary>
public sealed record ObservationTimestamps(
    DateTimeOffset ObservedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset EffectiveAt,
    TimeSpan Skew,
    ClockSkewClass Class);
