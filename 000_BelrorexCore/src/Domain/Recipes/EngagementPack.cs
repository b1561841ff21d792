namespace Belrorex.Core.Domain.Recipes;

/// <summary>A named bundle of recipes for one engagement, shared by reference to their ids.</summary>
public sealed record EngagementPack
{
    public required string Name { get; init; }

    public string? Description { get; init; }

    /// <summary>The ids of the recipes the pack brings together.</summary>
    public List<string> RecipeIds { get; init; } = [];
}
