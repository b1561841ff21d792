namespace Belrorex.Core.Domain.Comparison.Entities;

/// <summary>How two messages are compared and where they came from.</summary>
public sealed record DiffContext
{
    public ComparisonType ComparisonType { get; init; } = ComparisonType.Generic;

    /// <summary>The standards the messages are in; empty lets the service tell.</summary>
    public IReadOnlyList<string> Standards { get; init; } = [];

    /// <summary>Fields (<c>MSH.7</c>) or whole segments (<c>EVN</c>) left out of the comparison.</summary>
    public IReadOnlyList<string> IgnoredFields { get; init; } = [];

    public required MessageSource LeftSource { get; init; }

    public required MessageSource RightSource { get; init; }

    /// <summary>Who asked for the comparison, e.g. <c>gui</c>.</summary>
    public string? InitiatedBy { get; init; }
}
