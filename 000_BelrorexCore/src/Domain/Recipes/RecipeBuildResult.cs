namespace Belrorex.Core.Domain.Recipes;

/// <summary>A built recipe, whether it may be shared, and what building it took out or noticed.</summary>
public sealed record RecipeBuildResult
{
    public required RecipeEnvelope Envelope { get; init; }

    public bool IsShareable => Violations.Count == 0;

    public IReadOnlyList<RecipeViolation> Violations { get; init; } = [];

    /// <summary>The payload paths of values removed before sharing (credentials and the like).</summary>
    public IReadOnlyList<string> StrippedFields { get; init; } = [];

    /// <summary>Regex patterns in the payload that do not compile or may backtrack badly.</summary>
    public IReadOnlyList<string> RegexWarnings { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];
}
