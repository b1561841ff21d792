namespace Belrorex.Core.Domain.Comparison.Entities;

/// <summary>Where one side of a comparison came from, e.g. <c>inline</c> / <c>left</c>.</summary>
public sealed record MessageSource
{
    public required string SourceType { get; init; }

    public required string Identifier { get; init; }
}
