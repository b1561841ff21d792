using System.Text.Json;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Domain.Recipes;

/// <summary>
/// A shareable recipe: a payload of one kind (a generation manifest, an endpoint set, a population
/// config …), what its author said of it, how it was redacted, what it was forked from, and its id,
/// a digest of all of these (see <c>RecipeIdentity</c>) so a changed recipe no longer matches it.
/// </summary>
public sealed record RecipeEnvelope
{
    /// <summary>The envelope format this engine writes and installs.</summary>
    public const int CurrentFormatVersion = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public required string Kind { get; init; }

    public required string RecipeId { get; init; }

    public int FormatVersion { get; init; } = CurrentFormatVersion;

    public required string PayloadSchema { get; init; }

    public required RunMeta Meta { get; init; }

    public RecipeRedaction? Redaction { get; init; }

    public RecipeProvenance? Provenance { get; init; }

    public required JsonElement Payload { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads an envelope from JSON.</summary>
    /// <exception cref="JsonException">The JSON is not an envelope.</exception>
    public static RecipeEnvelope FromJson(string json) =>
        JsonSerializer.Deserialize<RecipeEnvelope>(json, Json) ?? throw new JsonException("The recipe envelope is null.");
}

/// <summary>How a recipe was redacted for sharing: the profile, the fields taken out, the regex warnings.</summary>
public sealed record RecipeRedaction
{
    public required string Profile { get; init; }

    public IReadOnlyList<string> StrippedFields { get; init; } = [];

    public int RegexWarnings { get; init; }
}

/// <summary>Where a recipe came from.</summary>
public sealed record RecipeProvenance
{
    public required RecipeReference ForkedFrom { get; init; }
}

/// <summary>A recipe named by id.</summary>
public sealed record RecipeReference
{
    public required string RecipeId { get; init; }
}
