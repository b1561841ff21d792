/*
 * Immutable snapshot of one source's runtime state. Only SourceType is required, so when an
 * initializer omits them the counters stay zero and IsRunning stays false.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response model for source runtime status.
/// </summary>
public record SourceStatusResponse
{
    public required string SourceType { get; init; }
    public bool IsRunning { get; init; }
    public long MessagesReceived { get; init; }
    public long ErrorCount { get; init; }
    public DateTime? LastMessageAt { get; init; }
    /// <summary>
    /// IsHealthy is nullable, so when it is not set it stays null rather than reading as unhealthy.
    /// </summary>
    public bool? IsHealthy { get; init; }
    public int ConsecutiveFailures { get; init; }
    public string? Name { get; init; }
    public string? InterfaceId { get; init; }
    public bool InterfaceIdIsPrefix { get; init; }
}
