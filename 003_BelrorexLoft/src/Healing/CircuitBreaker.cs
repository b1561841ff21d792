using System.Collections.Concurrent;
using Belrorex.Loft.Alerts;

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

/// <summary>
/// Per-rule circuit breaker for automated healing. Consecutive failed applications open the
/// circuit; after the monitoring period it turns half-open and the next result closes it again
/// (success) or reopens it (failure). Trips and resets are written to the healing audit trail,
/// and a trip raises an alert.
/// </summary>
public sealed class CircuitBreaker(
    IAlertProviderRegistry alertRegistry,
    IHealingAuditService auditService,
    IHealingReviewRepository repository) : ICircuitBreaker
{
    private readonly ConcurrentDictionary<string, BreakerEntry> _entries = new();

    /// <summary>
    /// Consecutive failures that open a closed circuit.
    /// </summary>
    public int FailureThreshold { get; } = 3;

    /// <summary>
    /// How long an open circuit stays open before it turns half-open.
    /// </summary>
    public TimeSpan MonitoringPeriod { get; } = TimeSpan.FromMinutes(30);

    public CircuitBreakerState GetState(string ruleId)
    {
        if (!_entries.TryGetValue(ruleId, out var entry))
            return CircuitBreakerState.Closed;

        lock (entry)
        {
            return StateOf(entry, DateTime.UtcNow);
        }
    }

    public async Task RecordApplicationResultAsync(string ruleId, string interfaceId, bool success, CancellationToken ct = default)
    {
        var entry = _entries.GetOrAdd(ruleId, _ => new BreakerEntry());
        var now = DateTime.UtcNow;
        string? action = null;
        int failures;

        lock (entry)
        {
            var state = StateOf(entry, now);
            if (success)
            {
                entry.ConsecutiveFailures = 0;
                if (state != CircuitBreakerState.Closed)
                {
                    entry.OpenedAt = null;
                    action = "circuit_breaker_closed";
                }
            }
            else
            {
                entry.ConsecutiveFailures++;
                // A failure while half-open reopens at once; a closed circuit opens at the threshold.
                if (state == CircuitBreakerState.HalfOpen
                    || (state == CircuitBreakerState.Closed && entry.ConsecutiveFailures >= FailureThreshold))
                {
                    entry.OpenedAt = now;
                    action = "circuit_breaker_tripped";
                }
            }

            failures = entry.ConsecutiveFailures;
        }

        if (action is null)
            return;

        await auditService.LogAsync(ruleId, interfaceId, action, null, null, $"{{\"failureCount\":{failures}}}", ct);

        if (action == "circuit_breaker_tripped")
        {
            await alertRegistry.SendAlertToAllAsync(new LoftAlert
            {
                FilePath = $"healing-rule:{ruleId}",
                Severity = "Warning",
                Summary = $"Healing circuit breaker tripped for rule {ruleId} on interface {interfaceId}.",
                Timestamp = now,
                ErrorCount = failures,
                WarningCount = 0,
                Details = [$"{failures} consecutive failed applications. Automated healing paused for {MonitoringPeriod}."]
            }, ct);
        }
    }

    public async Task ResetAsync(string ruleId, CancellationToken ct = default)
    {
        _entries.TryRemove(ruleId, out _);

        // The audit trail is keyed by interface as well, so the rule is looked up for it.
        var rule = await repository.GetRuleAsync(ruleId, ct);
        await auditService.LogAsync(ruleId, rule?.InterfaceId ?? string.Empty, "circuit_breaker_reset", ct: ct);
    }

    private CircuitBreakerState StateOf(BreakerEntry entry, DateTime now)
    {
        if (entry.OpenedAt is null)
            return CircuitBreakerState.Closed;

        return now - entry.OpenedAt.Value >= MonitoringPeriod
            ? CircuitBreakerState.HalfOpen
            : CircuitBreakerState.Open;
    }

    private sealed class BreakerEntry
    {
        public int ConsecutiveFailures { get; set; }
        public DateTime? OpenedAt { get; set; }
    }
}
