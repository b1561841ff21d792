namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer summary of the generator configuration bound into a recipe's
/// <c>x-belrorex-generator.config</c> node — the generator parameters the compiled
/// recipe was built with.
/// </summary>
public sealed record RecipeGenerationConfigSummary
{
    public required string Standard { get; init; }
    public required string MessageType { get; init; }
    public required int Count { get; init; }
    /// <summary>
    /// Null stays distinct from a seed of 0.
    /// </summary>
    public int? RootSeed { get; init; }
    /// <summary>
    /// DeterminismVersion is required, while EngineVersion may be left null.
    /// </summary>
    public required int DeterminismVersion { get; init; }
    public string? EngineVersion { get; init; }
    public required string InstallsTo { get; init; }
}
