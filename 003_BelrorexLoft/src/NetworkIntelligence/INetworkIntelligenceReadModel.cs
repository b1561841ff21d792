using Belrorex.Core;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Read model for network observability over historical Loft metrics. Over-
/// window <c>end</c> timestamps are clamped to now in query evaluation,
/// reported via per-group <c>coverage_end</c>; responses cap at
/// 100 groups or 500 buckets, setting <c>truncated</c> rather than failing.
/// </summary>
/// <remarks>THREAD-SAFETY: Implementations SHOULD be thread-safe for concurrent access.</remarks>
public interface INetworkIntelligenceReadModel
{
    /// <summary>
    /// Message throughput over time. Absent <c>end</c> defaults to now; explicit
    /// <c>end</c> beyond now is rejected, not clamped (see <see cref="AnalyticsQuery"/>)
    /// — the one documented exception to the over-window clamping above.
    /// </summary>
    Task<Result<ThroughputReport>> GetThroughputAsync(AnalyticsQuery query, CancellationToken ct = default);

    /// <summary>Hour-of-week diurnal profile; buckets binned in query.TimeZone (default UTC).</summary>
    Task<Result<DiurnalReport>> GetDiurnalProfileAsync(AnalyticsQuery query, CancellationToken ct = default);

    /// <summary>Message-type mix; buckets binned in query.TimeZone (default UTC).</summary>
    Task<Result<MessageMixReport>> GetMessageMixAsync(AnalyticsQuery query, CancellationToken ct = default);

    /// <summary>Validation failure rates over time.</summary>
    Task<Result<DriftTimelineReport>> GetDriftTimelineAsync(DriftQuery query, CancellationToken ct = default);

    /// <summary>
    /// Code value frequencies. Aggregate counts only; no retained PHI (see
    /// <see cref="CodeDistributionQuery"/>). Absent <c>end</c> defaults to now; explicit
    /// <c>end</c> beyond now is rejected, not clamped (see above).
    /// </summary>
    Task<Result<CodeDistributionReport>> GetCodeDistributionAsync(CodeDistributionQuery query, CancellationToken ct = default);

    /// <summary>
    /// Recent catch/error history with runbook references. Absent <c>end</c> defaults to
    /// now; explicit <c>end</c> beyond now is rejected, not clamped (see above).
    /// </summary>
    Task<Result<AlertHistoryReport>> GetAlertHistoryAsync(AnalyticsQuery query, CancellationToken ct = default);

    /// <summary>Interface-group membership (operator-defined, config-resolved).</summary>
    InterfaceGroupReport GetGroups();
}
