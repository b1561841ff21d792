namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer view of the <c>x-belrorex-redaction</c> block. Surfaces applied-profile
/// provenance and safety-gate signal on recipe listings without coupling the wire
/// model to <c>Belrorex.Cli.ViewModels.RecipeRedactionView</c>.
/// </summary>
public sealed record RecipeRedactionView
{
    public required string Profile { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two separate lists with equal contents
    /// compare unequal.
    /// </summary>
    public required IReadOnlyList<string> StrippedFields { get; init; }
    public required int RegexWarnings { get; init; }
}
