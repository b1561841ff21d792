namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>A slice the source app left out of a handoff.</summary>
public sealed record ConformHandoffOmission
{
    /// <summary>What was left out.</summary>
    public required string Slice { get; init; }

    /// <summary>Why.</summary>
    public required string Reason { get; init; }
}
