using Belrorex.Core;

namespace Belrorex.Loft.Healing.Rules;

/// <summary>
/// Represents an executable HL7 healing rule.
/// </summary>
public interface IHealingRule
{
    /// <summary>
    /// The type identifier for this rule (e.g., "exact", "field_update", "llm_candidate").
    /// </summary>
    string RuleType { get; }

    /// <summary>
    /// Applies the healing rule to a raw HL7 message.
    /// </summary>
    /// <param name="messageContent">Raw HL7 v2.x message content.</param>
    /// <returns>Result containing modified message content or error details.</returns>
    Result<string> Apply(string messageContent);
}
