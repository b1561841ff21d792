namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>How often a field is valued across the samples, and its most common values.</summary>
public sealed record FieldFrequency
{
    /// <summary>The share (0 to 1) of the segment's occurrences in which the field is valued.</summary>
    public double Frequency { get; init; }

    /// <summary>Value → how many occurrences held it.</summary>
    public Dictionary<string, int> CommonValues { get; init; } = [];
}
