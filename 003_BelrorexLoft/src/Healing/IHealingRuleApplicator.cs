namespace Belrorex.Loft.Healing;

/// <summary>
/// Applies active healing rules to messages at ingestion time.
/// Strict rules (Exact, Field_Update, Remove, Insert) mutate the outbound message.
/// Sandbox rules (LLM_Candidate, Extract, Replicate) shadow-apply to the envelope body.
/// </summary>
public interface IHealingRuleApplicator
{
    /// <summary>
    /// Apply all active healing rules to a message.
    /// </summary>
    /// <param name="interfaceId">The interface that received the message.</param>
    /// <param name="messageId">The message ID for audit logging.</param>
    /// <param name="messageContent">The raw HL7 message content.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result of rule application including sandbox candidates.</returns>
    Task<HealingApplicationResult> ApplyRulesAsync(
        string interfaceId,
        string messageId,
        string messageContent,
        CancellationToken ct = default);
}
