namespace Belrorex.Bridge.Services.UsageMetering;


/// <summary>A tool's describe→call conversion (discovery vs trust evidence).</summary>
public record DescribeToCallConversion(
    string ToolName, long DescribedSessions, long ConvertedSessions, double Conversion);

/// <summary>A tool's first-call argument-error rate (activation-clarity signal).</summary>
public record FirstCallArgErrorRate(
    string ToolName, long FirstCallSessions, long ArgErrorFirstCalls, double Rate);

/// <summary>
/// The read-only tool-placement review: per-tool reach, describe→call conversion and
/// first-call argument-error rates since a given point in time.
/// </summary>
public record ToolPlacementReview(
    DateTime Since,
    DateTime GeneratedAt,
    long TotalSessions,
    IReadOnlyList<ToolReach> Reach,
    IReadOnlyList<DescribeToCallConversion> DescribeToCallConversion,
    IReadOnlyList<FirstCallArgErrorRate> FirstCallArgErrorRates);
