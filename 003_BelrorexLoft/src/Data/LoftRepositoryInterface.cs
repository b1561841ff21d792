/*
 * Declares the main Loft data store: interface create, read, update and delete, message records
 * and queries, validation errors, alerts with acknowledgement, and metric buckets, plus hourly
 * aggregation and retention purging. Most members return Result or Result<T>; the two maintenance
 * tasks return a plain Task and the health check a bool. The factory hands out this repository and
 * a separate metrics store, and reports whether Postgres is configured.
 */
using Belrorex.Core;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Data;

public interface ILoftRepository : IAsyncDisposable
{
    Task<Result<LoftInterface>> CreateInterfaceAsync(CreateInterfaceRequest request, CancellationToken ct = default);

    Task<Result<IReadOnlyList<LoftInterface>>> GetInterfacesAsync(Guid orgId, CancellationToken ct = default);

    Task<Result<LoftInterface>> GetInterfaceAsync(Guid id, CancellationToken ct = default);

    Task<Result> UpdateInterfaceAsync(Guid id, UpdateInterfaceRequest request, CancellationToken ct = default);

    Task<Result> DeleteInterfaceAsync(Guid id, CancellationToken ct = default);

    Task<Result> RecordMessageAsync(MessageRecord record, CancellationToken ct = default);

    Task<Result<IReadOnlyList<MessageRecord>>> GetMessagesAsync(MessageQuery query, CancellationToken ct = default);

    Task<Result> RecordValidationErrorsAsync(IReadOnlyList<ValidationErrorRecord> errors, CancellationToken ct = default);

    Task<Result> RecordAlertAsync(AlertRecord alert, CancellationToken ct = default);

    Task<Result<IReadOnlyList<AlertRecord>>> GetAlertsAsync(AlertQuery query, CancellationToken ct = default);

    /// <summary>
    /// Records which user acknowledged, alongside the alert's id.
    /// </summary>
    Task<Result> AcknowledgeAlertAsync(Guid alertId, Guid userId, CancellationToken ct = default);

    Task<Result> RecordMetricBucketAsync(MetricBucket bucket, CancellationToken ct = default);

    Task<Result<IReadOnlyList<MetricBucket>>> GetMetricsAsync(MetricsQuery query, CancellationToken ct = default);

    /// <summary>
    /// Returns a plain Task, so unlike the record and query members it gives no Result to inspect.
    /// </summary>
    Task AggregateHourlyMetricsAsync(CancellationToken ct = default);

    /// <summary>
    /// Message and minute-metric retention are separate TimeSpans, so each kind of data can be kept
    /// for its own length of time.
    /// </summary>
    Task PurgeOldDataAsync(TimeSpan messageRetention, TimeSpan minuteMetricsRetention, CancellationToken ct = default);

    Task<bool> IsHealthyAsync(CancellationToken ct = default);
}

public interface ILoftRepositoryFactory
{
    ILoftRepository GetRepository();

    ILoftMetricsStore GetMetricsStore();

    bool IsPostgresConfigured { get; }
}
