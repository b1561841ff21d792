using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Aggregates telemetry from multiple installations into statistical profiles.
/// </summary>
public interface IAggregationEngine
{
    /// <summary>Runs an aggregation pass over unprocessed telemetry.</summary>
    Task<IReadOnlyList<AggregatedProfile>> RunAggregationAsync(CancellationToken ct = default);

    /// <summary>Aggregates a set of telemetry records into profiles.</summary>
    IReadOnlyList<AggregatedProfile> Aggregate(IReadOnlyList<TelemetryInboxRecord> records);
}
