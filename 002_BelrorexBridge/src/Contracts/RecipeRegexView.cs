namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer view of a recipe field carrying an <c>x-belrorex-format.regex</c> claim:
/// the field path and the pattern it must match.
/// </summary>
public sealed record RecipeRegexView
{
    public required string Path { get; init; }
    /// <summary>
    /// Required along with Path; the pattern is kept as plain text and never compiled here.
    /// </summary>
    public required string Pattern { get; init; }
}
