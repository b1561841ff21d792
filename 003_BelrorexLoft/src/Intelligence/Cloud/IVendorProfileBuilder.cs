using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Builds statistical vendor behavior profiles from aggregated telemetry.
/// </summary>
public interface IVendorProfileBuilder
{
    /// <summary>Builds a vendor behavior profile from aggregated data.</summary>
    CrowdSourcedVendorProfile BuildProfile(
        string vendorName,
        string vendorVersion,
        IReadOnlyList<AggregatedProfile> aggregatedData,
        CrowdSourcedVendorProfile? previousVersion = null);

    /// <summary>Computes a diff between two profile versions.</summary>
    ProfileDiff ComputeDiff(CrowdSourcedVendorProfile previous, CrowdSourcedVendorProfile current);
}
