using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Enforces k-anonymity on aggregated telemetry profiles.
/// </summary>
public interface IKAnonymityEnforcer
{
    /// <summary>Checks whether a profile meets the k-anonymity threshold.</summary>
    KAnonymityResult Check(AggregatedProfile profile);

    /// <summary>Filters profiles to only those meeting the k-anonymity threshold.</summary>
    IReadOnlyList<AggregatedProfile> FilterPublishable(IReadOnlyList<AggregatedProfile> profiles);

    /// <summary>Gets the suppression log for audit.</summary>
    IReadOnlyList<KAnonymityLogEntry> GetSuppressionLog();

    /// <summary>Gets the configured k-anonymity threshold.</summary>
    int KThreshold { get; }
}
