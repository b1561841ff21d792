using System;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response model for deep health checks and readiness probes.
/// Reports the status of the service and its critical dependencies.
/// </summary>
public record HealthReadinessResponse
{
    public required DateTime Timestamp { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Only Timestamp and Status are required; dependency entries may be omitted and stay null.
    /// </summary>
    public string? Database { get; init; }
    public string? Foundry { get; init; }
    public string? SignalR { get; init; }
}
