using Microsoft.Extensions.Logging;
using Npgsql;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Configuration options for the analytical baseline and anomaly detection thresholds.
/// </summary>
public record BaselineOptions
{
    /// <summary>
    /// Historical window in days to evaluate for calculating baseline profiles.
    /// </summary>
    public int WindowDays { get; init; } = 7;

    /// <summary>
    /// Deviation threshold (Sigma) determining when a data point is considered statistically anomalous.
    /// </summary>
    public double SigmaThreshold { get; init; } = 3.0;

    /// <summary>
    /// Whether to evaluate day-of-week seasonality when comparing the current volume.
    /// </summary>
    public bool EnableSeasonality { get; init; } = true;

    /// <summary>
    /// Minimum number of historical buckets required before evaluating whether a pattern is out of baseline.
    /// </summary>
    public int MinimumDataPoints { get; init; } = 168; // e.g. 7 days * 24 hours

    /// <summary>
    /// Minimum number of historical buckets required for a specific hourly or contextual profile.
    /// </summary>
    public int MinimumBucketSamples { get; init; } = 3;
}

/// <summary>
/// Statistical aggregation detailing volume and error deviation from the established baseline.
/// </summary>
public record HourlyBaselineStats(
    double VolumeMean,
    double VolumeStdDev,
    double ErrorRateMean,
    double ErrorRateStdDev,
    int SampleCount);
