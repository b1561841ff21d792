/*
 * Records per-flow traffic with an error count and reads it back as FlowHourlyBucket lists, the
 * input type of ISeasonalFlowBaseline.Learn and IFlowAbsenceDetector.Evaluate.
 */
namespace Belrorex.Loft.Flow;

/// <summary>
/// Persistence for per-flow traffic counts.
/// </summary>
public interface IFlowMetricsStore
{
    Task RecordFlowAsync(FlowKey key, DateTime observedAtUtc, int errorCount);

    Task<IReadOnlyList<FlowHourlyBucket>> GetFlowHourlyAsync(FlowKey key, TimeSpan since);

    Task<IReadOnlyList<FlowLastSeen>> GetFlowSeriesAsync(string? interfaceId = null);

    Task<int> GetFlowSeriesCountAsync();

    Task<FlowSeriesCensus> GetFlowSeriesCensusAsync(int seriesBudget);
}
