/*
 * Decides whether an aggregated profile has enough contributing installations to publish, and
 * filters lists down to those that do. Check records every decision in an in-memory log, whether
 * it passes or is suppressed, and uses one timestamp for both the result and the log entry.
 * FilterPublishable runs each profile through Check, so filtering also adds to the log. The lock
 * guards both appends and reads of the log.
 */
using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Enforces k-anonymity (minimum k=5) before any aggregate is considered publishable.
/// Logs all suppression events for CTO audit.
/// </summary>
public class KAnonymityEnforcer : IKAnonymityEnforcer
{
    private readonly List<KAnonymityLogEntry> _suppressionLog = new();
    private readonly object _logLock = new();

    public int KThreshold { get; }

    public KAnonymityEnforcer(int kThreshold = 5)
    {
        // Values below 5 are rejected, so no caller can lower the bar; the default passes.
        if (kThreshold < 5)
            throw new ArgumentOutOfRangeException(nameof(kThreshold),
                "K threshold must be at least 5");
        KThreshold = kThreshold;
    }

    public KAnonymityResult Check(AggregatedProfile profile)
    {
        var installationCount = profile.ContributingInstallations.Count;
        // Example: 4 installations against a threshold of 5 gives false, and the log entry is
        // marked suppressed.
        var isSatisfied = installationCount >= KThreshold;
        var now = DateTime.UtcNow;

        var result = new KAnonymityResult
        {
            CohortKey = profile.DimensionKey,
            InstallationCount = installationCount,
            KThreshold = KThreshold,
            IsSatisfied = isSatisfied,
            CheckedAt = now
        };

        var logEntry = new KAnonymityLogEntry
        {
            CohortKey = profile.DimensionKey,
            InstallationCount = installationCount,
            KThreshold = KThreshold,
            Suppressed = !isSatisfied,
            LoggedAt = now
        };

        lock (_logLock)
        {
            // List is not thread-safe, so concurrent Check calls serialize their appends here.
            _suppressionLog.Add(logEntry);
        }

        return result;
    }

    public IReadOnlyList<AggregatedProfile> FilterPublishable(
        IReadOnlyList<AggregatedProfile> profiles)
    {
        var publishable = new List<AggregatedProfile>();
        foreach (var profile in profiles)
        {
            var result = Check(profile);
            if (result.IsSatisfied)
                publishable.Add(profile);
        }
        return publishable;
    }

    /// <summary>Returns the full suppression log for CTO audit.</summary>
    public IReadOnlyList<KAnonymityLogEntry> GetSuppressionLog()
    {
        lock (_logLock)
        {
            // A copy is returned so callers never enumerate the live list while Check appends to
            // it.
            return _suppressionLog.ToList();
        }
    }
}
