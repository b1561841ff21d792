namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>A place where a vendor's messages leave the standard's definitions.</summary>
public sealed record FormatDeviation
{
    public required string Segment { get; init; }

    /// <summary>The field position, when the deviation is in one field.</summary>
    public int? Field { get; init; }

    public required string Description { get; init; }

    /// <summary>How many samples show it.</summary>
    public int Count { get; init; }
}
