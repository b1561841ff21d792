namespace Belrorex.Loft.Stages;

using Belrorex.Loft.Correlation;

public record MessageLifecycle(
    CorrelationKey Key,
    string InterfaceId,
    IReadOnlyList<StageEvent> Events)
{
    public InterfaceStage? Current =>
        Events.Count is 0 ? null : Events[^1].Stage;

    public TimeSpan? Elapsed =>
        Events.Count is 0 ? null : Events[^1].ObservedAt - Events[0].ObservedAt;
}
