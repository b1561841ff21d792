using Belrorex.Loft.Healing.Models;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Translates classified deviations into executable HL7 healing rules.
/// </summary>
public interface IHealingRuleEngine
{
    /// <summary>
    /// Generates a healing rule from a remediation result and optionally enriches with LLM suggestions.
    /// </summary>
    Task<HealingRule> GenerateRuleAsync(
        DeviationFingerprint fingerprint,
        RemediationResult remediation,
        CancellationToken ct = default);
}
