/*
 * Estimates telemetry storage from a count of live identities by summing a raw tier, an hourly
 * tier and a daily tier of points, then pricing the total per gibibyte-month. Each public method
 * goes through Estimate, and the inputs fixed at construction are the only state.
 */
namespace Belrorex.Loft.Collection;

/// <summary>
/// Conservative sizing for the local telemetry process, separate from the budget surface so the
/// arithmetic can be verified without creating a host, a database, or SMB connections.
/// </summary>
public sealed class CollectionCapacityModel
{
    private const int MinutesPerDay = 1440;
    private const int HoursPerDay = 24;
    private const double DaysPerMonth = 30d;
    private const double BytesPerGibibyte = 1024d * 1024d * 1024d;

    private readonly CollectionCapacityInputs _inputs;

    public CollectionCapacityModel(CollectionCapacityInputs? inputs = null)
    {
        // The default storage cost is zero, so every cost figure is zero unless inputs are
        // supplied.
        _inputs = inputs ?? new CollectionCapacityInputs(
            PointsPerIdentityPerMinute: 1.0,
            BytesPerPoint: 48,
            HourlyRetentionDays: 7,
            DailyRetentionDays: 90,
            RawRetentionDays: 365,
            StorageCostPerGigabyteMonth: 0m);
    }

    public CollectionCapacityInputs Inputs => _inputs;

    public CollectionCapacityEstimate Estimate(long liveIdentities)
    {
        if (liveIdentities < 0)
            throw new ArgumentOutOfRangeException(nameof(liveIdentities), "Identity count cannot be negative.");

        // For example, 3 identities at 1.0 points per minute give 4320 points per day.
        var pointsPerDay = (long)Math.Round(
            liveIdentities * _inputs.PointsPerIdentityPerMinute * (double)MinutesPerDay);

        // Policy roll-up is additive: raw, hourly and daily tiers are summed.
        var rawBytes = (long)Math.Round(
            (double)pointsPerDay * _inputs.RawRetentionDays * _inputs.BytesPerPoint);
        // The hourly and daily tiers keep one point per identity per hour or per day, so they
        // ignore PointsPerIdentityPerMinute.
        var hourlyBytes = (long)Math.Round(
            liveIdentities * (double)HoursPerDay * _inputs.HourlyRetentionDays * _inputs.BytesPerPoint);
        var dailyBytes = (long)Math.Round(
            (double)liveIdentities * _inputs.DailyRetentionDays * _inputs.BytesPerPoint);
        // With 3 identities and the defaults: raw 75,686,400, hourly 24,192 and daily 12,960, for
        // 75,723,552 bytes in total.
        var totalBytes = rawBytes + hourlyBytes + dailyBytes;
        // The divisor is 1024³, so the byte total becomes gibibytes before it is priced and
        // rounded to cents.
        var monthlyCost = Math.Round((decimal)(totalBytes / BytesPerGibibyte)
            * _inputs.StorageCostPerGigabyteMonth, 2);

        return new CollectionCapacityEstimate(liveIdentities, pointsPerDay, rawBytes,
            hourlyBytes, dailyBytes, totalBytes, monthlyCost);
    }

    /// <summary>
    /// Three identities correspond to the surfaced three-interface default.
    /// </summary>
    public long BytesPerInterface(int identitiesPerInterface = 3)
        => identitiesPerInterface <= 0 ? 0 : Estimate(identitiesPerInterface).TotalBytes;

    public double DaysUntilFull(long liveIdentities, long allowanceBytes)
    {
        // Only the raw point rate counts toward daily growth. Zero identities give zero bytes per
        // day, and so infinity.
        var bytesPerDay = Estimate(liveIdentities).PointsPerDay * (double)_inputs.BytesPerPoint;
        return bytesPerDay <= 0 ? double.PositiveInfinity : allowanceBytes / bytesPerDay;
    }

    public decimal MonthlyCostPerInterface(int identitiesPerInterface = 3)
        => Math.Round((decimal)(BytesPerInterface(identitiesPerInterface) / BytesPerGibibyte)
            * _inputs.StorageCostPerGigabyteMonth, 4);

    public static double MonthLengthDays => DaysPerMonth;
}
