using System.Text.Json;

namespace Belrorex.Core.Generation;

/// <summary>
/// A shareable run: its manifest, the digests its replay must match, its id (see
/// <see cref="RunIdentity"/>) and what its author said of it.
/// </summary>
public sealed record RunEnvelope
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public required string RunId { get; init; }

    public required GenerationRunManifest Manifest { get; init; }

    public required RunVerification Verification { get; init; }

    public RunMeta? Meta { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads an envelope from JSON.</summary>
    /// <exception cref="JsonException">The JSON is not an envelope.</exception>
    public static RunEnvelope FromJson(string json) =>
        JsonSerializer.Deserialize<RunEnvelope>(json, Json) ?? throw new JsonException("The run envelope is null.");
}
