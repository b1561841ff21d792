namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Cost-related metrics response.
/// </summary>
public record CostMetricsResponse
{
    /// <summary>
    /// Pricing model description
    /// </summary>
    public string Message { get; init; } = "";

    /// <summary>
    /// Pricing documentation URL
    /// </summary>
    public string Documentation { get; init; } = "";

    /// <summary>
    /// Estimated monthly cost breakdown
    /// </summary>
    public Dictionary<string, string> EstimatedMonthly { get; init; } = [];
}
