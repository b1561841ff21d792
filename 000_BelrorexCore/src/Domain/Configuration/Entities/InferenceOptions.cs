namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>How vendor patterns are inferred from sample messages.</summary>
public sealed record InferenceOptions
{
    /// <summary>How many of a field's most common values are kept.</summary>
    public int MaxCommonValues { get; init; } = 5;

    /// <summary>The fewest samples for a field frequency to be reported; fewer still analyse.</summary>
    public int MinimumSamples { get; init; } = 1;
}
