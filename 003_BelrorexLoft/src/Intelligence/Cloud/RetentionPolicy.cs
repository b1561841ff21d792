namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Enforces telemetry and contribution retention windows.
/// GDPR-aligned: data older than the retention window is eligible for purge.
/// </summary>
public class RetentionPolicy : IRetentionPolicy
{
    private readonly ITelemetryInboxStore? _store;

    /// <summary>Default telemetry retention window is 90 days (GDPR-aligned).</summary>
    public TimeSpan TelemetryRetentionPeriod { get; }

    /// <summary>Default contribution retention window is 365 days.</summary>
    public TimeSpan ContributionRetentionPeriod { get; }

    public RetentionPolicy(
        ITelemetryInboxStore? store = null,
        TimeSpan? telemetryRetention = null,
        TimeSpan? contributionRetention = null)
    {
        _store = store;
        TelemetryRetentionPeriod = telemetryRetention ?? TimeSpan.FromDays(90);
        ContributionRetentionPeriod = contributionRetention ?? TimeSpan.FromDays(365);
    }

    public async Task<int> PurgeExpiredTelemetryAsync(CancellationToken ct = default)
    {
        // Without a store there is nothing to purge; zero is reported rather than throwing.
        if (_store == null)
            return 0;

        // With the 90-day default, a purge run at noon on day 100 removes records older than noon
        // on day 10.
        var cutoff = DateTime.UtcNow - TelemetryRetentionPeriod;
        return await _store.PurgeOlderThanAsync(cutoff, ct);
    }

    public async Task<int> PurgeExpiredContributionsAsync(CancellationToken ct = default)
    {
        if (_store == null)
            return 0;

        // Contributions use their own longer window (365 days by default) against the same store.
        var cutoff = DateTime.UtcNow - ContributionRetentionPeriod;
        return await _store.PurgeContributionsOlderThanAsync(cutoff, ct);
    }
}
