namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer view of a <c>x-belrorex-conform</c> endpoint entry — one declared conform target
/// bound into the recipe. Mirrors the on-disk entry shape so receivers can drive
/// conformance against the declared target.
/// </summary>
public sealed record RecipeConformEndpointEntryView
{
    public required string Name { get; init; }
    public required string Endpoint { get; init; }
    public required string Environment { get; init; }
    public required string IgFilter { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not element by element.
    /// </summary>
    public required IReadOnlyList<string> SelectedResources { get; init; }
    /// <summary>
    /// Required, so false has to be set explicitly rather than left as the default.
    /// </summary>
    public required bool CiMode { get; init; }
}
