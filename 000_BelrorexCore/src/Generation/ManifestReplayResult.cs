namespace Belrorex.Core.Generation;

/// <summary>The messages a manifest replays to, the seed used, and whether the rules differ.</summary>
public sealed record ManifestReplayResult
{
    public required IReadOnlyList<string> Messages { get; init; }

    public int EffectiveSeed { get; init; }

    /// <summary>True when the manifest was made under other generation rules, so output may differ.</summary>
    public bool DeterminismVersionMismatch { get; init; }
}
