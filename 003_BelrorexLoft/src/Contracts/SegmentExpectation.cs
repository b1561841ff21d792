namespace Belrorex.Loft.Contracts;

/// <summary>
/// One segment's frequency expectation as observed in a baseline window — required, min /
/// max occurrence counts, total observed across the window.
/// </summary>
public record SegmentExpectation
{
    public required string Segment { get; init; }
    public bool Required { get; init; }
    public int MinOccurrences { get; init; }
    /// <summary>
    /// Defaults to int.MaxValue, so no upper bound applies unless one is set.
    /// </summary>
    public int MaxOccurrences { get; init; } = int.MaxValue;
    public long ObservedCount { get; init; }
}
