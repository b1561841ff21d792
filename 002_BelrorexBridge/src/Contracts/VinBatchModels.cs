using System.Text.Json.Serialization;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response shape for the VIN-batch telemetry endpoint. Uses the same
/// envelope as <see cref="TelemetryEventResponse"/>.
/// </summary>
public record VinBatchResponse {
    /// <summary>
    /// Required, so every batch response says how the submission was handled.
    /// </summary>
    public required string Disposition { get; init; }
}

/// <summary>
/// Wire body for POST /api/telemetry/v1/events/tool-usage.
/// </summary>
public record ToolUsageEventRequest {
    /// <summary>Session identifier.</summary>
    public string? SessionId { get; init; }
    /// <summary>Tool name.</summary>
    public string? ToolName { get; init; }
    /// <summary>Event kind.</summary>
    public string? Kind { get; init; }
    /// <summary>Call outcome.</summary>
    public string? Outcome { get; init; }
}

/// <summary>
/// Response shape for the tool-usage endpoint.
/// </summary>
public record ToolUsageEventResponse {
    /// <summary>
    /// Required, matching the Disposition field of the other telemetry responses.
    /// </summary>
    public required string Disposition { get; init; }
}

/// <summary>
/// Per-tool-name reach aggregate: sessions calling the tool alongside the
/// total session count and their ratio.
/// </summary>
public record ToolReachDto {
    public required string ToolName { get; init; }
    public long SessionsCalling { get; init; }
    public long TotalSessions { get; init; }
    /// <summary>
    /// SessionsCalling divided by TotalSessions: 3 calling sessions out of 12 gives 0.25.
    /// </summary>
    public double Reach { get; init; }
}

/// <summary>
/// Describe → tool-call conversion aggregate: sessions that described a
/// tool, sessions that went on to call it, and their ratio.
/// </summary>
public record DescribeToCallConversionDto {
    public required string ToolName { get; init; }
    public long DescribedSessions { get; init; }
    public long ConvertedSessions { get; init; }
    /// <summary>
    /// ConvertedSessions divided by DescribedSessions: 6 converted out of 8 described gives 0.75.
    /// </summary>
    public double Conversion { get; init; }
}
