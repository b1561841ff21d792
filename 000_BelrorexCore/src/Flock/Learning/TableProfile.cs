namespace Belrorex.Flock.Learning;

/// <summary>What a sample of one table holds.</summary>
public sealed record TableProfile
{
    public string? Schema { get; init; }

    public required string Name { get; init; }

    /// <summary>How many rows were read.</summary>
    public int SampledRows { get; init; }

    public required IReadOnlyList<ColumnProfile> Columns { get; init; }
}
