namespace Belrorex.Loft.Healing;

/// <summary>
/// Information about a rule that was applied during healing.
/// </summary>
public record AppliedRuleInfo
{
    /// <summary>
    /// Gets the rule identifier.
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// Gets the rule type that was applied.
    /// </summary>
    public required string RuleType { get; init; }

    /// <summary>
    /// Gets a value indicating whether automatic validation passed.
    /// </summary>
    public required bool ValidationPassed { get; init; }
}
