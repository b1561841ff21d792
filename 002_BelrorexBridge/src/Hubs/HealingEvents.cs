namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Broadcast when an interface's operational status transitions between
/// Running, Paused and Stopped. The client store uses this to update the
/// interface status map in real time.
/// </summary>
public record InterfaceStatusEvent
{
    public required string InterfaceId     { get; init; }
    public required string InterfaceName   { get; init; }
    /// <summary>Previous status value (e.g. "Stopped", "Running").</summary>
    public required string PreviousStatus  { get; init; }
    /// <summary>New status value after the transition.</summary>
    public required string CurrentStatus   { get; init; }
    /// <summary>
    /// Defaults to the UTC time when this object is built, not when it is sent, so set it
    /// explicitly to report the actual moment of the transition. As a UTC value it serializes with
    /// a trailing Z.
    /// </summary>
    public DateTime        Timestamp       { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Broadcast when a partner flow's health transitions between Healthy,
/// Degraded and Down (or back). The client store uses this to update the
/// partner health map in real time.
/// </summary>
public record PartnerHealthEvent
{
    public required string PartnerId    { get; init; }
    public required string PartnerName  { get; init; }
    /// <summary>Name of the health status before the transition.</summary>
    public required string PreviousHealth { get; init; }
    /// <summary>Name of the new health status after the transition.</summary>
    public required string CurrentHealth  { get; init; }
    /// <summary>Error rate as a fraction (0.0-1.0) at the time of this event.</summary>
    public double       ErrorRate       { get; init; }
    public DateTime     Timestamp       { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Broadcast when a source connectivity check cycle completes.
/// Carries the updated consecutive failure count and health output.
/// </summary>
public record SourceHealthEvent
{
    public required string SourceName          { get; init; }
    public required string SourceType          { get; init; }
    /// <summary>
    /// This is not required, so an event built without setting it reports the source as unhealthy.
    /// </summary>
    public bool            IsHealthy           { get; init; }
    /// <summary>
    /// Defaults to 0 when omitted, which reads the same as a source with no recent failures.
    /// </summary>
    public int             ConsecutiveFailures { get; init; }
    public DateTime        Timestamp           { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Broadcast when the healing engine proposes a new rule for review.
/// The client store adds it to the existing rule map and highlights it
/// in the sidebar so operators know a review decision is required.
/// </summary>
public record HealingRuleProposedEvent
{
    public required string RuleId       { get; init; }
    public required string Severity     { get; init; }
    public required string InterfaceId  { get; init; }
    public required string RuleType     { get; init; }
    public required string Summary      { get; init; }
    public DateTime        Timestamp    { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Broadcast when an automated healing action is applied (RetryFromDlq).
/// The client store updates the matching rule's status to Applied.
/// </summary>
public record HealingRuleAppliedEvent
{
    public required string RuleId      { get; init; }
    public required string InterfaceId { get; init; }
    /// <summary>
    /// Only required members are enforced at construction, so an omitted count arrives as 0.
    /// </summary>
    public int             MessageCount { get; init; }
    public DateTime        Timestamp    { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Broadcast when the healing engine's circuit breaker trips for an interface.
/// </summary>
public record CircuitBreakerTrippedEvent
{
    public required string InterfaceId  { get; init; }
    public required string RuleId       { get; init; }
    /// <summary>
    /// Defaults to 0 when omitted, since only required members are enforced.
    /// </summary>
    public int             FailureCount { get; init; }
    public DateTime        Timestamp    { get; init; } = DateTime.UtcNow;
}
