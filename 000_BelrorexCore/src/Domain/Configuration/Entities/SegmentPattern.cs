namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>How a vendor fills one segment: each field's frequency, by field position.</summary>
public sealed record SegmentPattern
{
    /// <summary>How many times the segment occurred across the samples.</summary>
    public int Occurrences { get; init; }

    /// <summary>Field position → frequency, for fields seen valued at least once.</summary>
    public Dictionary<int, FieldFrequency> FieldFrequencies { get; init; } = [];

    /// <summary>Field position → frequency, for every position the segment carried.</summary>
    public Dictionary<int, FieldFrequency> Fields { get; init; } = [];
}
