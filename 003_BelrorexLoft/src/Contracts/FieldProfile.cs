namespace Belrorex.Loft.Contracts;

/// <summary>
/// Per-path statistical profile of a feed: how often a JSON path is populated, how often
/// subscribers observe it, and what value shapes the populated instances take. Used by
/// onboarding's `Characteriser` to seed an initial field map for a feed with no config.
/// </summary>
public record FieldProfile
{
    /// <summary>JSON path (dot-separated property names) under sampling, e.g. `trainLocation.locId`.</summary>
    public required string Path { get; init; }

    /// <summary>Count of sampled messages in which the field was present with a non-null value.</summary>
    public long PopulatedCount { get; init; }

    /// <summary>Count of sampled messages considered (denominator for <see cref="PopulationRate"/>).</summary>
    public long ObservedCount { get; init; }

    /// <summary><c>PopulatedCount / ObservedCount</c>, or 0 when nothing has been observed yet.</summary>
    public double PopulationRate => ObservedCount == 0 ? 0d : (double)PopulatedCount / ObservedCount;

    /// <summary>
    /// Regex capturing the structural shape of the field's populated values (not their
    /// substance). Common patterns the characteriser produces:
    /// <list type="bullet">
    /// <item><description><c>^\d+$</c> — numeric</description></item>
    /// <item><description><c>^[A-Z]{2,6}$</c> — short uppercase codes (TIPLOC, station code)</description></item>
    /// <item><description><c>^\d{4}$</c> — four-digit numerics (headcode, route reference)</description></item>
    /// <item><description><c>(?)</c> — empty / unknown — characteriser hasn't decided yet</description></item>
    /// </list>
    /// </summary>
    public string FormatRegex { get; init; } = string.Empty;

    /// <summary>Up to N samples of observed values, used by reviewers to sanity-check the inferred format.</summary>
    public List<string> Samples { get; init; } = [];
}
