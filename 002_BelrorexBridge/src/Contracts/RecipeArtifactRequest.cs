namespace Belrorex.Bridge.Contracts;

/// <summary>
/// POST /api/recipes/manifest, /verify, /render request body: the exchange artifact (canonical JSON string).
/// </summary>
public sealed record RecipeArtifactRequest
{
    /// <summary>
    /// Artifact is a JSON string, not an object; null when omitted.
    /// </summary>
    public string? Artifact { get; init; }
}
