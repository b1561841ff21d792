namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Fires when no message has been observed on the interface for longer than
/// <see cref="SilenceThreshold"/>. Used to detect dead/stalled interfaces.
/// </summary>
public class DeadInterfaceRule : AlertRule
{
    public TimeSpan SilenceThreshold { get; }

    protected override string AlertKind => "dead-interface";

    public DeadInterfaceRule(
        string name,
        string interfaceId,
        string severity,
        List<string> channels,
        string description,
        TimeSpan silenceThreshold,
        string? escalationChain = null)
        : base(name, interfaceId, severity, channels, description, escalationChain)
    {
        SilenceThreshold = silenceThreshold;
    }

    /// <summary>
    /// A threshold of zero makes any interface that has ever seen a message count as dead.
    /// </summary>
    public override async Task<bool> EvaluateAsync(IRuleEvaluationContext context, CancellationToken ct)
    {
        var time = await context.GetTimeSinceLastMessageAsync(InterfaceId, ct);
        // An interface that has never carried a message is never reported, however long it has
        // been idle.
        if (time is null)
            return false; // No messages ever observed — not considered dead

        return time.Value >= SilenceThreshold;
    }
}
