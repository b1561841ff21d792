using System.Text.Json;

namespace Belrorex.Core.Generation;

/// <summary>
/// The record of one generation run: what was asked for and the seed, clock and rule version
/// that reproduce it.
/// </summary>
public sealed record GenerationRunManifest
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public required string Standard { get; init; }

    public required string MessageType { get; init; }

    public int Count { get; init; } = 1;

    /// <summary>The seed the run was generated from.</summary>
    public int RootSeed { get; init; }

    /// <summary>The clock the run's dates were drawn around.</summary>
    public DateTimeOffset? AsOf { get; init; }

    public string Hl7Version { get; init; } = "2.3";

    /// <summary>The <see cref="GenerationDeterminism.Version"/> of the rules that made the run.</summary>
    public int DeterminismVersion { get; init; } = GenerationDeterminism.Version;

    /// <summary>The engine build that made the run.</summary>
    public string? EngineVersion { get; init; }

    /// <summary>Reads a manifest from JSON.</summary>
    /// <exception cref="JsonException">The JSON is not a manifest.</exception>
    public static GenerationRunManifest FromJson(string json) =>
        JsonSerializer.Deserialize<GenerationRunManifest>(json, Json)
        ?? throw new JsonException("The manifest is null.");

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
