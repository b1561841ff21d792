using System.Collections.Generic;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Result of applying healing rules to a message.
/// </summary>
public record HealingApplicationResult
{
    /// <summary>
    /// Gets the (possibly) modified message content.
    /// </summary>
    public required string MessageContent { get; init; }

    /// <summary>
    /// Gets a value indicating whether the message was healed.
    /// </summary>
    public required bool WasHealed { get; init; }

    /// <summary>
    /// Gets the list of rules that were applied.
    /// </summary>
    public required IReadOnlyList<AppliedRuleInfo> AppliedRules { get; init; }
}
