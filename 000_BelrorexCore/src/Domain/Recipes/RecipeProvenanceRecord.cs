namespace Belrorex.Core.Domain.Recipes;

/// <summary>An installed recipe: the file it was written to, its id and the recipe it forked.</summary>
public sealed record RecipeProvenanceRecord
{
    public required string Path { get; init; }

    public required string RecipeId { get; init; }

    public string? ForkedFrom { get; init; }

    public DateTime InstalledAt { get; init; }
}
