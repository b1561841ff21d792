namespace Belrorex.Flock.Generation;

/// <summary>What a population generation run makes.</summary>
public sealed class PopulationOptions
{
    /// <summary>How many patients to make.</summary>
    public int Count { get; init; } = 1000;

    /// <summary>The export format the run is meant for: <c>sql</c>, <c>csv</c> or <c>json</c>.</summary>
    public string OutputFormat { get; init; } = "sql";

    /// <summary>A US state code (e.g. <c>TX</c>) every patient lives in; null for the whole country.</summary>
    public string? GeographicFocus { get; init; }

    /// <summary>The random seed; the same seed and day give the same population. Null picks one.</summary>
    public int? Seed { get; init; }

    /// <summary>The learned profile the seed takes unmapped column values from; null uses the last one learned.</summary>
    public string? ProfileName { get; init; }

    /// <summary>Unusual but valid data mixed in: <c>names</c>, <c>ages</c>, <c>all</c>, or null/<c>none</c>.</summary>
    public string? EdgeCaseProfile { get; init; }
}
