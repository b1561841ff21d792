namespace Belrorex.Flock.Learning;

/// <summary>What a sample of one column holds.</summary>
public sealed record ColumnProfile
{
    public required string Name { get; init; }

    public required string DataType { get; init; }

    /// <summary>The share of sampled rows where the column is null (0..1).</summary>
    public double NullFraction { get; init; }

    /// <summary>How many distinct non-null values the sample holds.</summary>
    public int DistinctCount { get; init; }

    /// <summary>
    /// The values of a categorical column with how often each was seen; empty when the column is
    /// not categorical (see <see cref="PostgresSchemaLearner"/>), so no one-off value is kept.
    /// </summary>
    public IReadOnlyList<ValueFrequency> Values { get; init; } = [];

    /// <summary>The smallest sampled value of a numeric column.</summary>
    public double? Min { get; init; }

    /// <summary>The largest sampled value of a numeric column.</summary>
    public double? Max { get; init; }

    /// <summary>The longest sampled text.</summary>
    public int? MaxLength { get; init; }
}
