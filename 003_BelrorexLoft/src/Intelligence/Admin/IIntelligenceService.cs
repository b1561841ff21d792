namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Facade service aggregating all intelligence pipeline capabilities for admin and user access.
/// </summary>
public interface IIntelligenceService
{
    /// <summary>
    /// Gets the current status of the intelligence pipeline.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Status of telemetry collection, transmission, and server processing.</returns>
    Task<IntelligencePipelineStatus> GetPipelineStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets all crowd-sourced vendor profiles available locally.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of vendor profile summaries.</returns>
    Task<IReadOnlyList<CrowdSourcedProfileSummary>> GetProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a specific vendor profile with full detail.
    /// </summary>
    /// <param name="vendor">Vendor name.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Detailed vendor profile.</returns>
    Task<CrowdSourcedProfileDetail> GetProfileAsync(string vendor, CancellationToken ct = default);

    /// <summary>
    /// Gets upgrade impact reports for the site's connected vendors.
    /// </summary>
    /// <param name="vendor">Optional vendor filter.</param>
    /// <param name="severity">Optional severity filter (CRITICAL, HIGH, MEDIUM, LOW).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of upgrade impact reports.</returns>
    Task<IReadOnlyList<UpgradeImpactReport>> GetImpactReportsAsync(string? vendor = null, string? severity = null, CancellationToken ct = default);

    /// <summary>
    /// Gets a specific upgrade impact report by ID.
    /// </summary>
    /// <param name="id">Report ID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The impact report.</returns>
    Task<UpgradeImpactReport> GetImpactReportAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Gets validation accuracy scores across the network.
    /// </summary>
    /// <param name="vendor">Optional vendor filter.</param>
    /// <param name="ruleId">Optional rule filter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of accuracy scores.</returns>
    Task<IReadOnlyList<ValidationAccuracyScore>> GetAccuracyScoresAsync(
        string? vendor = null, string? ruleId = null, CancellationToken ct = default);

    /// <summary>
    /// Gets proactive alerts for the site's connected vendors.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of proactive alerts.</returns>
    Task<IReadOnlyList<ProactiveAlert>> GetProactiveAlertsAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the latest network health summary.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Network health summary.</returns>
    Task<NetworkHealthSummary> GetNetworkHealthAsync(CancellationToken ct = default);

    /// <summary>
    /// Updates user's consent preferences for telemetry collection.
    /// </summary>
    /// <param name="update">The consent update.</param>
    /// <param name="ct">Cancellation token.</param>
    Task UpdateConsentAsync(ConsentUpdate update, CancellationToken ct = default);

    /// <summary>
    /// Queries the intelligence pipeline with structured filters.
    /// </summary>
    /// <param name="query">Structured query filters.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Matching traces and aggregate statistics.</returns>
    Task<IntelligenceQueryResult> QueryAsync(IntelligenceQuery query, CancellationToken ct = default);
}
