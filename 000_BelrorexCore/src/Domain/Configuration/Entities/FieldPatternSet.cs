namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>The field patterns of a vendor's messages, by segment code.</summary>
public sealed record FieldPatternSet
{
    public Dictionary<string, SegmentPattern> SegmentPatterns { get; init; } = [];
}
