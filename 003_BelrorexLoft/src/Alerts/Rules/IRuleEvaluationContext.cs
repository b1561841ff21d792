namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Queries HL7 message data for rule evaluation.
/// </summary>
public interface IRuleEvaluationContext
{
    /// <summary>
    /// Gets the error rate (0-100%) for an interface over a time window.
    /// </summary>
    Task<double> GetErrorRateAsync(string interfaceId, TimeSpan window, CancellationToken ct);

    /// <summary>
    /// Gets the total message volume for an interface over a time window.
    /// </summary>
    Task<long> GetMessageVolumeAsync(string interfaceId, TimeSpan window, CancellationToken ct);

    /// <summary>
    /// Gets the elapsed time since the last message was processed for an interface.
    /// Returns null if no messages have been processed.
    /// </summary>
    Task<TimeSpan?> GetTimeSinceLastMessageAsync(string interfaceId, CancellationToken ct);

    /// <summary>
    /// Gets the count of messages where a specific HL7 field matches a pattern.
    /// </summary>
    Task<long> GetPatternMatchCountAsync(string interfaceId, string field, string pattern, TimeSpan window, CancellationToken ct);
}
