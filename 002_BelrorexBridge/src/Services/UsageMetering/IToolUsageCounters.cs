namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Records MCP tool lifecycle events and answers the Tool Placement Review queries over them.
/// </summary>
public interface IToolUsageCounters
{
    /// <summary>Records one event when consent allows; malformed events are dropped.</summary>
    Task RecordToolEventAsync(ToolUsageEvent evt);

    /// <summary>For each tool, the share of sessions since <paramref name="since"/> that called it.</summary>
    Task<IReadOnlyList<ToolReach>> GetToolReachAsync(DateTime since);

    /// <summary>For each tool, how often a describe was followed by a call in the same session.</summary>
    Task<IReadOnlyList<DescribeToCallConversion>> GetDescribeToCallConversionAsync(DateTime since);

    /// <summary>For each tool, how often a session's first call failed on its arguments.</summary>
    Task<IReadOnlyList<FirstCallArgErrorRate>> GetFirstCallArgErrorRatesAsync(DateTime since);

    /// <summary>The three measures together.</summary>
    Task<ToolPlacementReview> GetPlacementReviewAsync(DateTime since);
}
