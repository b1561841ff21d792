namespace Belrorex.Loft.AI;

/// <summary>One proposed change of a field value; a proposal only, never applied here.</summary>
public sealed record FieldFix
{
    public required string FieldPath { get; init; }
    public string CurrentValue { get; init; } = string.Empty;
    public required string RecommendedValue { get; init; }
    public string? Rationale { get; init; }

    /// <summary>True when the fix came from the AI provider rather than from the validation issue.</summary>
    public bool AiSuggested { get; init; }
}
