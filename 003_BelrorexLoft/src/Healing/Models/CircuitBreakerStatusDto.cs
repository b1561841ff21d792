namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Represents the circuit breaker state for a single interface.
/// </summary>
public record CircuitBreakerStatusDto
{
    public required string InterfaceId { get; init; }

    public required string State { get; init; }

    public string? RuleId { get; init; }

    /// <summary>
    /// Stays zero, and LastTrippedAt stays null, unless the initializer sets them.
    /// </summary>
    public int FailureCount { get; init; }

    public DateTime? LastTrippedAt { get; init; }
}
