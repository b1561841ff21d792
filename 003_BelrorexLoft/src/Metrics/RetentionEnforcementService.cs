/*
 * Purges aged-out telemetry by working through each metric, alert, flow, acceptance and
 * change-marker table one after another and deleting rows older than that table's retention window
 * from the injected policy. Most tables are purged through the generic store call, which takes a
 * table name, a timestamp column and an absolute cutoff. The series, pending and change-marker
 * data instead go through dedicated store methods that take the retention span itself. The
 * per-table row counts are gathered into a RetentionResult, logged, and returned. Each purge is
 * awaited before the next starts, so a failure or cancellation stops the remaining purges and no
 * result is returned.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Enforces telemetry retention policy by purging aged-out metric, alert, flow, acceptance and change-marker data.
/// </summary>
public class RetentionEnforcementService(
    SqliteLoftMetricsStore store,
    RetentionPolicy policy,
    ILogger<RetentionEnforcementService> logger)
{
    /// <summary>
    /// Purges every retained data set older than its configured retention window.
    /// </summary>
    public async Task<RetentionResult> EnforceRetentionAsync(CancellationToken ct)
    {
        // The current UTC time is read once so every cutoff below comes from the same instant; for
        // example, with a seven-day RawRetention, a run at noon uses a minute-data cutoff of noon
        // seven days earlier.
        var now = DateTime.UtcNow;

        // Purge minute data
        var minutePurged = await store.PurgeOlderThanAsync(
            "loft_minute_metrics",
            "minute_bucket",
            now - policy.RawRetention,
            ct);

        // Purge hourly data
        var hourlyPurged = await store.PurgeOlderThanAsync(
            "loft_hourly_metrics",
            "hour_bucket",
            now - policy.HourlyRetention,
            ct);

        // Purge daily data
        var dailyPurged = await store.PurgeOlderThanAsync(
            "loft_daily_metrics",
            "day_bucket",
            now - policy.DailyRetention,
            ct);

        // Purge alert records
        var alertsPurged = await store.PurgeOlderThanAsync(
            "loft_alerts",
            "timestamp",
            now - policy.AlertRetention,
            ct);

        // Purge flow hourly data
        var flowHourlyPurged = await store.PurgeOlderThanAsync(
            "loft_flow_hourly",
            "hour_bucket",
            now - policy.FlowHourlyRetention,
            ct);

        // Purge flow daily data
        var flowDailyPurged = await store.PurgeOlderThanAsync(
            "loft_flow_daily",
            "day_bucket",
            now - policy.FlowDailyRetention,
            ct);

        // Purge flow series data
        var flowSeriesPurged = await store.PurgeFlowSeriesOlderThanAsync(
            policy.FlowSeriesRetention,
            ct);

        // This call passes the retention span rather than a cutoff, so the store works out the
        // cutoff itself instead of using now above.
        var changeMarkersPurged = await store.PurgeChangeMarkersOlderThanAsync(
            policy.ChangeMarkerRetention,
            ct);

        var acceptancePendingPurged = await store.PurgeAcceptancePendingOlderThanAsync(
            policy.AcceptancePendingRetention,
            ct);

        // This table uses hour_bucket like the other hourly tables but has its own retention
        // window, separate from HourlyRetention.
        var acceptanceHourlyPurged = await store.PurgeOlderThanAsync(
            "loft_acceptance_hourly",
            "hour_bucket",
            now - policy.AcceptanceHourlyRetention,
            ct);

        var acceptanceReasonPurged = await store.PurgeOlderThanAsync(
            "loft_acceptance_reason_hourly",
            "hour_bucket",
            now - policy.AcceptanceReasonRetention,
            ct);

        var acceptanceSeriesPurged = await store.PurgeAcceptanceSeriesOlderThanAsync(
            policy.AcceptanceSeriesRetention,
            ct);

        // The arguments are positional, so they must follow RetentionResult's parameter order,
        // which differs from the order of the purges above.
        var result = new RetentionResult(
            minutePurged,
            hourlyPurged,
            dailyPurged,
            alertsPurged,
            flowHourlyPurged,
            flowDailyPurged,
            flowSeriesPurged,
            acceptanceHourlyPurged,
            acceptanceReasonPurged,
            acceptanceSeriesPurged,
            acceptancePendingPurged,
            changeMarkersPurged);

        // The counts are read back from the result, so the log shows exactly what the caller
        // receives.
        logger.LogInformation(
            "Retention enforcement complete: minute={Minute}, hourly={Hourly}, daily={Daily}, alerts={Alerts}, flowHourly={FlowHourly}, flowDaily={FlowDaily}, flowSeries={FlowSeries}, acceptanceHourly={AcceptanceHourly}, acceptanceReason={AcceptanceReason}, acceptanceSeries={AcceptanceSeries}, acceptancePending={AcceptancePending}, changeMarkers={ChangeMarkers}",
            result.MinuteRowsPurged,
            result.HourlyRowsPurged,
            result.DailyRowsPurged,
            result.AlertRowsPurged,
            result.FlowHourlyRowsPurged,
            result.FlowDailyRowsPurged,
            result.FlowSeriesRowsPurged,
            result.AcceptanceHourlyRowsPurged,
            result.AcceptanceReasonRowsPurged,
            result.AcceptanceSeriesRowsPurged,
            result.AcceptancePendingRowsPurged,
            result.ChangeMarkerRowsPurged);

        return result;
    }
}
