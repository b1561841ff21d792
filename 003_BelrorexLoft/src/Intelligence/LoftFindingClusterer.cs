/*
 * Builds on-demand clusters from two sources, recent measurement alerts and open deviation
 * fingerprints, filtered by an optional case-insensitive interface substring. Alerts are grouped
 * by interface, message type and normalized severity and counted one per alert. Fingerprints are
 * grouped by interface, field path and deviation type, and their occurrence counts are summed.
 * Both kinds are merged, clusters below the minimum size are dropped, and the rest are ranked by
 * severity, then size, then interface and dimension.
 */
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Groups findings without persisting or duplicating detector logic. Alerts use
/// the measurement alert timestamp because the current alert store has no
/// occurrence count; deviations use stored occurrence counts.
/// </summary>
public sealed class LoftFindingClusterer : ILoftFindingClusterer
{
    /// <summary>
    /// Caps each cluster's exemplar ids to its three most recent findings.
    /// </summary>
    private const int MaxExemplars = 3;
    private readonly ILoftMetricsStore _metrics;
    private readonly IFingerprintService _fingerprints;

    public LoftFindingClusterer(ILoftMetricsStore metrics, IFingerprintService fingerprints)
    {
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _fingerprints = fingerprints ?? throw new ArgumentNullException(nameof(fingerprints));
    }

    public async Task<IReadOnlyList<LoftFindingCluster>> ClusterAsync(
        TimeSpan window,
        string? interfacePath,
        int minClusterSize,
        CancellationToken ct = default)
    {
        // A zero or negative minimum becomes 1, so every non-empty cluster qualifies.
        var minimum = Math.Max(minClusterSize, 1);

        var recentAlerts = await _metrics.GetRecentAlertsAsync(window, null).ConfigureAwait(false);
        // Severity is part of the group key, so every alert in a group shares one normalized
        // severity and DominantSeverity is simply that value. A missing message type is grouped
        // under "message".
        var alertClusters = recentAlerts
            .Where(alert => MatchesPath(InterfaceOf(alert), interfacePath))
            .GroupBy(alert => (Interface: InterfaceOf(alert), Dimension: alert.MessageType ?? "message", ErrorClass: NormalizeSeverity(alert.Severity)))
            .Select(group => new LoftFindingCluster
            {
                Kind = "alert",
                InterfaceId = group.Key.Interface,
                Dimension = group.Key.Dimension,
                ErrorClass = group.Key.ErrorClass,
                Count = group.Count(),
                DominantSeverity = group.Select(alert => NormalizeSeverity(alert.Severity)).OrderByDescending(SeverityRank).First(),
                ExemplarFindingIds = group.OrderByDescending(alert => alert.Timestamp).Take(MaxExemplars).Select(AlertFindingId).ToArray(),
            });

        var since = DateTime.UtcNow - window;
        var openFingerprints = await _fingerprints.GetFingerprintsAsync(new FingerprintQuery
        {
            Status = FingerprintStatus.Open,
            FromTime = since,
        }, ct).ConfigureAwait(false);
        // Count here sums stored occurrence counts, so two fingerprints with counts 4 and 6 form a
        // cluster of 10, whereas an alert cluster of two alerts counts 2.
        var fingerprintClusters = openFingerprints
            .Where(fingerprint => MatchesPath(fingerprint.InterfaceId, interfacePath))
            .GroupBy(fingerprint => (fingerprint.InterfaceId, Dimension: fingerprint.FieldPath, ErrorClass: fingerprint.Type.ToString()))
            .Select(group => new LoftFindingCluster
            {
                Kind = "deviation",
                InterfaceId = group.Key.InterfaceId,
                Dimension = group.Key.Dimension,
                ErrorClass = group.Key.ErrorClass,
                Count = group.Sum(fingerprint => fingerprint.OccurrenceCount),
                DominantSeverity = group.Select(fingerprint => fingerprint.Severity.ToString()).OrderByDescending(SeverityRank).First(),
                ExemplarFindingIds = group.OrderByDescending(fingerprint => fingerprint.LastSeenAt).Take(MaxExemplars).Select(fingerprint => fingerprint.FingerprintKey).ToArray(),
            });

        // Alert and deviation clusters are ranked together, and clusters at equal rank and size
        // fall back to ordinal interface then dimension order for a stable result.
        return alertClusters
            .Concat(fingerprintClusters)
            .Where(cluster => cluster.Count >= minimum)
            .OrderByDescending(cluster => SeverityRank(cluster.DominantSeverity))
            .ThenByDescending(cluster => cluster.Count)
            .ThenBy(cluster => cluster.InterfaceId, StringComparer.Ordinal)
            .ThenBy(cluster => cluster.Dimension, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Alerts with a blank interface id fall back to their file path, for both filtering and
    /// grouping.
    /// </summary>
    private static string InterfaceOf(Belrorex.Loft.Alerts.LoftAlert alert) =>
        string.IsNullOrWhiteSpace(alert.InterfaceId) ? alert.FilePath : alert.InterfaceId;

    /// <summary>
    /// Yields a deterministic id of "alert:" plus 12 lowercase hex characters from a SHA-256 of
    /// file path, round-trip timestamp, message type and severity. Alerts that match on all four
    /// fields therefore share the same id.
    /// </summary>
    private static string AlertFindingId(Belrorex.Loft.Alerts.LoftAlert alert)
    {
        var material = string.Join('|', alert.FilePath, alert.Timestamp.ToString("O", System.Globalization.CultureInfo.InvariantCulture), alert.MessageType ?? string.Empty, alert.Severity);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
        return "alert:" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// An empty request matches everything, and a null candidate never matches a non-empty request.
    /// For example, "orders" matches "/api/Orders/v2".
    /// </summary>
    private static bool MatchesPath(string? candidate, string? requested) =>
        string.IsNullOrWhiteSpace(requested)
        || candidate?.Contains(requested, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Null or unrecognised severities map to "Info", so unknown alert severities cluster together
    /// with genuine info alerts.
    /// </summary>
    private static string NormalizeSeverity(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "critical" => "Critical",
        "error" => "Error",
        "warning" or "warn" => "Warning",
        "info" or "information" => "Info",
        _ => "Info",
    };

    /// <summary>
    /// Unknown names, including severity enum names outside these four, rank 0 and sort below Info.
    /// Input is trimmed and lowercased first, so "WARN " ranks 2.
    /// </summary>
    private static int SeverityRank(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "critical" => 4,
        "error" => 3,
        "warning" or "warn" => 2,
        "info" or "information" => 1,
        _ => 0,
    };
}
