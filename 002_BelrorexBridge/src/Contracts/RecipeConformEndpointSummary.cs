/*
 * Immutable record describing a recipe's conform endpoint set; all three members are required, so
 * every initializer must set them.
 */
namespace Belrorex.Bridge.Contracts;

using System.Collections.Generic;

/// <summary>Summary of a recipe's conform-endpoint-set section.</summary>
public sealed record RecipeConformEndpointSummary
{
    public required int EndpointCount { get; init; }
    public required IReadOnlyList<RecipeConformEndpointEntryView> Endpoints { get; init; }
    public required string InstallsTo { get; init; }
}
