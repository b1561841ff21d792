using System.Text.Json.Serialization;

namespace Belrorex.Bridge.Models;

/// <summary>
/// API response model for a time-bucketed traffic baseline.
/// Returned by GET /v1/baselines/{interfaceId}.
/// </summary>
public record BaselineResponse
{
    /// <summary>The interface this baseline covers (matches AnomalyRecord.InterfaceId).</summary>
    [JsonPropertyName("interfaceId")]
    public required string InterfaceId { get; init; }

    /// <summary>
    /// True when DataPointCount >= BaselineOptions.MinDataPointsForAlert.
    /// Z-Score alerts are suppressed until this is true.
    /// </summary>
    [JsonPropertyName("isValid")]
    public required bool IsValid { get; init; }

    /// <summary>
    /// Total AuditEvent rows contributing to this baseline window.
    /// </summary>
    [JsonPropertyName("dataPointCount")]
    public required int DataPointCount { get; init; }

    /// <summary>When these statistics were last recomputed by BaselineProfilingService.</summary>
    [JsonPropertyName("computedAt")]
    public required DateTime ComputedAt { get; init; }

    /// <summary>Start of the rolling observation window.</summary>
    [JsonPropertyName("windowStart")]
    public required DateTime WindowStart { get; init; }

    /// <summary>End of the rolling observation window.</summary>
    [JsonPropertyName("windowEnd")]
    public required DateTime WindowEnd { get; init; }

    /// <summary>
    /// Hour-of-week bucket for the current UTC time at request time.
    /// Consumers can compare against observed metrics for this interface.
    /// Null when no bucket data is available.
    /// </summary>
    [JsonPropertyName("currentBucket")]
    public BaselineBucketSummary? CurrentBucket { get; init; }
}

/// <summary>
/// Statistics for a single hour-of-week bucket within a baseline.
/// </summary>
public record BaselineBucketSummary
{
    /// <summary>Mean business-layer event count per minute in this bucket.</summary>
    [JsonPropertyName("volumeMean")]
    public double VolumeMean { get; init; }

    /// <summary>Standard deviation of event count per minute.</summary>
    [JsonPropertyName("volumeStdDev")]
    public double VolumeStdDev { get; init; }

    /// <summary>Mean error rate (failures / total events) for business events.</summary>
    [JsonPropertyName("errorRateMean")]
    public double ErrorRateMean { get; init; }

    /// <summary>Standard deviation of error rate.</summary>
    [JsonPropertyName("errorRateStdDev")]
    public double ErrorRateStdDev { get; init; }

    /// <summary>Number of observation windows averaged into this bucket.</summary>
    [JsonPropertyName("sampleCount")]
    public int SampleCount { get; init; }
}
