using System.Text.Json;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// POST /api/recipes/export request body.
///
/// Build-first per spec/systems/recipes/CoreObjects/ExportRequest.md:
/// callers assemble the manifest, EndpointSet, and Flock config
/// themselves (from an installed recipe, an unsealed draft, or by hand)
/// rather than uploading a finished manifest.
/// </summary>
public sealed record RecipeExportRequest
{
    /// <summary>
    /// Raw JsonElement, so any JSON shape binds here unparsed; each part stays null when omitted.
    /// </summary>
    public JsonElement? Manifest { get; init; }
    public JsonElement? ConformEndpointSet { get; init; }
    public JsonElement? FlockPopulationConfig { get; init; }
    /// <summary>
    /// Optional; null when omitted.
    /// </summary>
    public string? Title { get; init; }
    public string? Description { get; init; }
}
