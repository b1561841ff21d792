using Belrorex.Core;
using Belrorex.Loft.Analytics;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Keeps SLA definitions in the enterprise repository and measures an interface against its
/// definition from the analytics engine's hourly series over the period.
/// </summary>
public sealed class SlaService : ISlaService
{
    private readonly IEnterpriseRepository _repository;
    private readonly IAnalyticsQueryEngine _analytics;

    public SlaService(IEnterpriseRepository repository, IAnalyticsQueryEngine analytics)
    {
        _repository = repository;
        _analytics = analytics;
    }

    public Task<Result<SlaDefinition>> CreateDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
        => _repository.CreateSlaDefinitionAsync(definition, ct);

    public Task<Result<SlaDefinition?>> GetDefinitionAsync(Guid interfaceId, CancellationToken ct = default)
        => _repository.GetSlaDefinitionAsync(interfaceId, ct);

    public Task<Result> UpdateDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
        => _repository.UpdateSlaDefinitionAsync(definition, ct);

    public Task<Result<IReadOnlyList<SlaBreach>>> GetBreachesAsync(Guid interfaceId, DateTime? from, DateTime? to, CancellationToken ct = default)
        => _repository.GetSlaBreachesAsync(interfaceId, from, to, ct);

    /// <summary>
    /// Uptime is the share of hours in the period in which the interface processed messages; the
    /// error rate is failed over total messages; throughput is messages per hour of the period;
    /// latency is the mean of the hourly processing averages. The breaches recorded in the period
    /// are attached.
    /// </summary>
    public async Task<Result<SlaReport>> CalculateReportAsync(Guid interfaceId, DateTime from, DateTime to, CancellationToken ct = default)
    {
        var definitionResult = await _repository.GetSlaDefinitionAsync(interfaceId, ct);
        if (definitionResult.IsFailure)
            return Result<SlaReport>.Failure(definitionResult.Error);
        var definition = definitionResult.Value;
        if (definition is null)
            return Result<SlaReport>.Failure(Error.Create("SLA_NOT_FOUND", $"No SLA definition for interface {interfaceId}"));

        var since = new DateTimeOffset(DateTime.SpecifyKind(from, DateTimeKind.Utc));
        var until = new DateTimeOffset(DateTime.SpecifyKind(to, DateTimeKind.Utc));

        var total = await QueryAsync(interfaceId, since, until, MetricColumn.MessagesTotal, ct);
        if (total.IsFailure) return Result<SlaReport>.Failure(total.Error);
        var failed = await QueryAsync(interfaceId, since, until, MetricColumn.MessagesFailed, ct);
        if (failed.IsFailure) return Result<SlaReport>.Failure(failed.Error);
        var latency = await QueryAsync(interfaceId, since, until, MetricColumn.AvgProcessingMs, ct);
        if (latency.IsFailure) return Result<SlaReport>.Failure(latency.Error);

        var breaches = await _repository.GetSlaBreachesAsync(interfaceId, from, to, ct);
        if (breaches.IsFailure)
            return Result<SlaReport>.Failure(breaches.Error);

        var periodHours = Math.Max(1, Math.Ceiling((to - from).TotalHours));
        var totalMessages = total.Value.DataPoints.Sum(p => p.Value);
        var failedMessages = failed.Value.DataPoints.Sum(p => p.Value);
        var activeHours = total.Value.DataPoints.Count(p => p.Value > 0);

        var uptime = Math.Min(100.0, activeHours / periodHours * 100.0);
        var errorRate = totalMessages > 0 ? failedMessages / totalMessages * 100.0 : 0.0;
        var perHour = totalMessages / periodHours;
        var avgMs = latency.Value.DataPoints.Count > 0 ? latency.Value.DataPoints.Average(p => p.Value) : 0.0;

        var uptimeMet = uptime >= definition.UptimeTargetPercent;
        var errorRateMet = errorRate <= definition.MaxErrorRatePercent;
        var throughputMet = perHour >= definition.MinMessagesPerHour;
        var latencyMet = avgMs <= definition.MaxProcessingMs;

        return Result<SlaReport>.Success(new SlaReport
        {
            InterfaceId = interfaceId,
            From = from,
            To = to,
            ActualUptimePercent = Math.Round(uptime, 4),
            ActualErrorRatePercent = Math.Round(errorRate, 4),
            AvgMessagesPerHour = Math.Round(perHour, 4),
            AvgProcessingMs = Math.Round(avgMs, 4),
            UptimeMet = uptimeMet,
            ErrorRateMet = errorRateMet,
            ThroughputMet = throughputMet,
            LatencyMet = latencyMet,
            OverallCompliant = uptimeMet && errorRateMet && throughputMet && latencyMet,
            Breaches = breaches.Value,
        });
    }

    private Task<Result<TimeSeriesResult>> QueryAsync(Guid interfaceId, DateTimeOffset since, DateTimeOffset until, string metric, CancellationToken ct)
        => _analytics.QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            InterfaceId = interfaceId,
            Since = since,
            Until = until,
            Granularity = Granularity.OneHour,
            Metric = metric,
        }, ct);
}
