namespace Belrorex.Loft.Analytics;

/// <summary>
/// Top-N query result
/// </summary>
public record TopNResult
{
    /// The metric being ranked (errors, messages, processing_ms)
    public required string Metric { get; init; }

    /// Maximum number of items (N)
    public required int N { get; init; }

    /// Ranked items (descending by metric value)
    public required IReadOnlyList<TopNItem> Items { get; init; }
}
