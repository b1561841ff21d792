/*
 * Response records for a tool placement review, giving per-tool reach, describe-to-call conversion
 * and first-call argument error rates since a given time.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// First-call argument-shape failure rate per tool.
/// </summary>
public record FirstCallArgErrorRateDto
{
    public required string ToolName { get; init; }
    public long FirstCallSessions { get; init; }
    public long ArgErrorFirstCalls { get; init; }
    public double Rate { get; init; }
}

public record ToolPlacementReviewResponse
{
    /// <summary>
    /// Since and GeneratedAt must be set on creation; the three lists start empty.
    /// </summary>
    public required DateTime Since { get; init; }
    public required DateTime GeneratedAt { get; init; }
    public long TotalSessions { get; init; }
    public List<ToolReachDto> Reach { get; init; } = new();
    public List<DescribeToCallConversionDto> DescribeToCallConversion { get; init; } = new();
    public List<FirstCallArgErrorRateDto> FirstCallArgErrorRates { get; init; } = new();
}
