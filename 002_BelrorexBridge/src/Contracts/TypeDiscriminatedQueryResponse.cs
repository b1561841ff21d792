/*
 * Pairs the required Type string with three optional result slots built from the Loft analytics
 * result types.
 */
using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Contracts;

public record TypeDiscriminatedQueryResponse
{
    public required string Type { get; init; }
    public TimeSeriesResult? TimeSeries { get; init; }
    public TopNResult? TopN { get; init; }
    public FilteredResult? Filtered { get; init; }
}
