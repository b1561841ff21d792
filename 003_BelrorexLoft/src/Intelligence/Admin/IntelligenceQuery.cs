namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Parameters for querying intelligence.
/// </summary>
public record IntelligenceQuery
{
    /// <summary>Vendor the playbook targets (required).</summary>
    public string? Vendor { get; init; }

    /// <summary>Optional version filter.</summary>
    public string? Version { get; init; }

    /// <summary>Optional deviation type filter.</summary>
    public string? DeviationType { get; init; }

    /// <summary>Optional time window — exclude data older than this.</summary>
    public DateTime? FromDate { get; init; }

    /// <summary>Optional time window — exclude data newer than this.</summary>
    public DateTime? ToDate { get; init; }
}

/// <summary>
/// Result of querying intelligence for playbook generation.
/// </summary>
public record IntelligenceQueryResult
{
    /// <summary>Vendor this data relates to.</summary>
    public string Vendor { get; init; } = string.Empty;

    /// <summary>Version filter applied (null if no version filter).</summary>
    public string? Version { get; init; }

    /// <summary>Number of distinct installations contributing.</summary>
    public int InstallationCount { get; init; }

    /// <summary>Deviation fingerprints matching the query.</summary>
    public IReadOnlyList<DeviationPatternSummary> Deviations { get; init; } = [];

    /// <summary>Field population scores matching the query.</summary>
    public IReadOnlyList<FieldPopulationScore> FieldScores { get; init; } = [];

    /// <summary>
    /// True if the result satisfies K-anonymity (enough distinct installations).
    /// </summary>
    public bool KAnonymitySatisfied { get; init; }
}

/// <summary>
/// Data quality metrics across the intelligence store.
/// </summary>
public record DataQualityMetrics
{
    /// <summary>Percentage of required fields present in contributed data (0.0-100.0).</summary>
    public double CompletenessRate { get; init; }

    /// <summary>Percentage of contributed data that passed ingestion validation (0.0-100.0).</summary>
    public double ConsistencyRate { get; init; }

    /// <summary>Average age of intelligence records.</summary>
    public TimeSpan AverageFreshness { get; init; }

    /// <summary>Percentage of ingested data that triggered PHI scrubber (should be 0%).</summary>
    public double PhiLeakageRate { get; init; }

    /// <summary>Total number of contribution batches processed.</summary>
    public int TotalBatchesProcessed { get; init; }

    /// <summary>Number of batches rejected due to quality issues.</summary>
    public int RejectedBatches { get; init; }

    /// <summary>Timestamp of metrics calculation.</summary>
    public DateTime LastChecked { get; init; }
}
