using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The packages installed in a commission's artifact context, one lock per package the
/// commission locked and found installed, to compare against the commissioned locks.
/// </summary>
public sealed record PackageContextObservation
{
    /// <summary>The installed package locks, ordered by package id then version.</summary>
    public IReadOnlyList<ArtifactLock> InstalledLocks { get; init; } = Array.Empty<ArtifactLock>();
}
