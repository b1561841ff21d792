using System.Text.Json;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Export success response: built envelope plus the three sidecar arrays
/// on the same token slots as POST /api/recipes/export
/// (ExportResponseShape.md).
/// </summary>
public sealed record RecipeExportResponse
{
    /// <summary>The built EnvelopeRecipe JSON as an object (not a string).</summary>
    public required JsonElement Envelope { get; init; }
    /// <summary>
    /// Link and RecipeId are required alongside the envelope.
    /// </summary>
    public required string Link { get; init; }
    public required string RecipeId { get; init; }
    /// <summary>
    /// The three sidecar arrays are required, so each must be set even when empty.
    /// </summary>
    public required IReadOnlyList<string> StrippedFields { get; init; }
    public required IReadOnlyList<string> RegexWarnings { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}
