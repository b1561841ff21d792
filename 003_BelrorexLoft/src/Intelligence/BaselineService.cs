/*
 * Computes baselines through the engine and saves them when a repository is present, loads stored
 * baselines, and compares a metrics snapshot against the baseline bucket for its timestamp. Volume
 * and error rate are scored as z-scores against the bucket's mean and standard deviation. The
 * repository is optional: without it, computation still returns its result but nothing is saved,
 * and lookups fail with NO_REPOSITORY. CheckAgainstStoredBaselineAsync turns any lookup failure
 * into an empty deviation list.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Intelligence;

public sealed class BaselineService : IBaselineService
{
    private readonly IBaselineRepository? _repository;
    private readonly BaselineComputationEngine _engine;
    private readonly ILogger<BaselineService> _logger;

    /// <summary>
    /// Creates its own engine and has no repository, so baselines are computed but never persisted
    /// or retrievable.
    /// </summary>
    public BaselineService(ILogger<BaselineService> logger)
        : this(null, new BaselineComputationEngine(), logger)
    {
    }

    public BaselineService(
        IBaselineRepository? repository,
        BaselineComputationEngine engine,
        ILogger<BaselineService> logger)
    {
        _repository = repository;
        _engine = engine;
        _logger = logger;
    }

    public async Task<Result<InterfaceBaseline>> ComputeAndSaveBaselineAsync(
        string interfaceId,
        IReadOnlyList<HourlyMetricsBucket> hourlyData,
        BaselineOptions? options = null,
        CancellationToken ct = default)
    {
        var opts = options ?? new BaselineOptions();
        var result = _engine.Compute(interfaceId, hourlyData, opts);

        // The result is returned whether or not it was saved, and a failed computation is neither
        // saved nor logged.
        if (result.IsSuccess && _repository != null)
        {
            await _repository.SaveBaselineAsync(result.Value, ct);
            _logger.LogInformation(
                "Baseline computed for {InterfaceId}: {DataPoints} data points, valid={IsValid}",
                interfaceId, result.Value.DataPointCount, result.Value.IsValid);
        }

        return result;
    }

    public async Task<Result<InterfaceBaseline>> GetBaselineAsync(string interfaceId, CancellationToken ct = default)
    {
        if (_repository == null)
            return Result<InterfaceBaseline>.Failure(Error.Create("NO_REPOSITORY", "No baseline repository configured"));

        var baseline = await _repository.GetBaselineAsync(interfaceId, ct);
        return baseline != null
            ? Result<InterfaceBaseline>.Success(baseline)
            : Result<InterfaceBaseline>.Failure(Error.Create("BASELINE_NOT_FOUND", $"No baseline found for interface '{interfaceId}'"));
    }

    public async Task<IReadOnlyList<BaselineDeviation>> CheckAgainstStoredBaselineAsync(
        MetricsSnapshot currentMetrics,
        BaselineOptions? options = null,
        CancellationToken ct = default)
    {
        // A missing repository and a missing baseline both give no deviations instead of an error.
        var baselineResult = await GetBaselineAsync(currentMetrics.InterfaceId, ct);
        if (baselineResult.IsFailure)
            return Array.Empty<BaselineDeviation>();

        return CheckAgainstBaseline(baselineResult.Value, currentMetrics, options);
    }

    public IReadOnlyList<BaselineDeviation> CheckAgainstBaseline(
        InterfaceBaseline baseline,
        MetricsSnapshot snapshot,
        BaselineOptions? options = null)
    {
        var opts = options ?? new BaselineOptions();

        // An invalid baseline, a timestamp with no bucket, and a bucket with fewer than
        // MinimumBucketSamples samples all yield an empty list, the same as metrics within range.
        if (!baseline.IsValid)
            return Array.Empty<BaselineDeviation>();

        var bucket = baseline.GetBucketForTimestamp(snapshot.Timestamp);
        if (bucket == null)
            return Array.Empty<BaselineDeviation>();

        if (bucket.SampleCount < opts.MinimumBucketSamples)
            return Array.Empty<BaselineDeviation>();

        // Holds at most two entries, with volume added before error rate.
        var deviations = new List<BaselineDeviation>();

        var volumeDeviation = ComputeDeviation("Volume", snapshot.MessageVolume, bucket.VolumeMean, bucket.VolumeStdDev, opts.SigmaThreshold);
        if (volumeDeviation != null) deviations.Add(volumeDeviation);

        var errorDeviation = ComputeDeviation("ErrorRate", snapshot.ErrorRate, bucket.ErrorRateMean, bucket.ErrorRateStdDev, opts.SigmaThreshold);
        if (errorDeviation != null) deviations.Add(errorDeviation);

        return deviations;
    }

    /// <summary>
    /// For observed 150, mean 100 and stddev 20, z is 2.5: with a threshold of 3 this returns null,
    /// and with 2 it is a Warning "above". Observed 190 gives z 4.5 and a Critical result.
    /// </summary>
    private static BaselineDeviation? ComputeDeviation(
        string metricName,
        double observed,
        double mean,
        double stddev,
        double sigmaThreshold)
    {
        double zScore;

        // A standard deviation below 1e-10 is treated as zero so the division below never uses a
        // near-zero divisor.
        if (stddev < 1e-10)
        {
            // Zero-stddev: value either matches exactly or has zero probability
            if (Math.Abs(observed - mean) < 1e-10)
                return null; // Match — no deviation
            // Mismatch with zero variance — immediate critical alert
            zScore = observed > mean ? double.PositiveInfinity : double.NegativeInfinity;
        }
        else
        {
            zScore = (observed - mean) / stddev;
        }

        // Infinite scores skip this check, so a zero-variance mismatch is always reported.
        if (!double.IsInfinity(zScore) && Math.Abs(zScore) < sigmaThreshold)
            return null; // Within acceptable range

        var direction = zScore >= 0 ? "above" : "below";
        // Warning covers only finite scores from the threshold up to 4, and infinite scores or
        // scores of 4 or more are Critical. A threshold of 4 or higher therefore never produces a
        // Warning.
        var severity = !double.IsInfinity(zScore) && Math.Abs(zScore) < 4.0 ? "Warning" : "Critical";

        return new BaselineDeviation
        {
            MetricName = metricName,
            ObservedValue = observed,
            ExpectedMean = mean,
            StandardDeviation = stddev,
            ZScore = zScore,
            Direction = direction,
            Severity = severity,
        };
    }
}
