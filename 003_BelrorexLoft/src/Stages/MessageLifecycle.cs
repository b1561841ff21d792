namespace Belrorex.Loft.Stages;

using Belrorex.Loft.Correlation;

// spec#ILM-42/stage-query-contract/messageLifecycle
public record MessageLifecycle(
    CorrelationKey Key,
    string InterfaceId,
    IReadOnlyList<StageEvent> Events)
{
    // spec#ILM-42/stage-query-contract/messageLifecycle/current
    public InterfaceStage? Current =>
        Events.Count is 0 ? null : Events[^1].Stage;

    // spec#ILM-42/stage-query-contract/messageLifecycle/elapsed
    public TimeSpan? Elapsed =>
        Events.Count is 0 ? null : Events[^1].ObservedAt - Events[0].ObservedAt;
}
