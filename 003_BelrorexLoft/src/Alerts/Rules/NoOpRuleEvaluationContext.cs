namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// No-op context that returns zero for all metrics.
/// Used when no real data store is configured — rules will never fire.
/// </summary>
public class NoOpRuleEvaluationContext : IRuleEvaluationContext
{
    public Task<double> GetErrorRateAsync(string interfaceId, TimeSpan window, CancellationToken ct)
        => Task.FromResult(0.0);

    public Task<long> GetMessageVolumeAsync(string interfaceId, TimeSpan window, CancellationToken ct)
        => Task.FromResult(0L);

    /// <summary>
    /// A null here means no message was ever seen, so DeadInterfaceRule never fires.
    /// </summary>
    public Task<TimeSpan?> GetTimeSinceLastMessageAsync(string interfaceId, CancellationToken ct)
        => Task.FromResult<TimeSpan?>(null);

    public Task<long> GetPatternMatchCountAsync(string interfaceId, string field, string pattern, TimeSpan window, CancellationToken ct)
        => Task.FromResult(0L);
}
