namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer view of recipe provenance. Mirrors the on-disk <c>_meta</c> block at
/// the listing boundary so receivers can distinguish multiple recipes for the same
/// message type (for example, HAPI local seed vs. an external corpus).
/// </summary>
public sealed record RecipeMetaView
{
    public string? Title { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Only CreatedAt is required; the nullable members may be left unset and are then null.
    /// </summary>
    public required DateTime CreatedAt { get; init; }
    public string? CreatedBy { get; init; }
}
