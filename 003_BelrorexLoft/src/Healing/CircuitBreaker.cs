namespace Belrorex.Loft.Healing;

/// <summary>
/// State of the circuit breaker for automated healing operations.
/// </summary>
public enum CircuitBreakerState
{
    /// <summary>
    /// Circuit is closed — normal operation is allowed.
    /// </summary>
    Closed,

    /// <summary>
    /// Circuit is open — automated healing is paused for the interface.
    /// Manual intervention or a monitoring period is required.
    /// </summary>
    Open,

    /// <summary>
    /// Circuit is half-open — the monitoring period has elapsed and the
    /// next healing operation will be allowed through to test whether
    /// the interface is healthy again.
    /// </summary>
    HalfOpen
}

/// <summary>
/// Circuit breaker for automated healing operations.
/// </summary>
public interface ICircuitBreaker
{
    /// <summary>
    /// Gets the current state of the circuit breaker for a healing rule.
    /// </summary>
    CircuitBreakerState GetState(string ruleId);

    /// <summary>
    /// Records the result of a healing operation and updates the circuit breaker state.
    /// </summary>
    Task RecordApplicationResultAsync(string ruleId, string interfaceId, bool success, CancellationToken ct = default);

    /// <summary>
    /// Resets the circuit breaker for a healing rule, allowing automated healing to resume.
    /// </summary>
    Task ResetAsync(string ruleId, CancellationToken ct = default);
}
