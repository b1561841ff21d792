namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The reader that reads no graph: it reports no package graph for any commission. A commission whose package graph is read from
/// an installed artifact context uses <see cref="InstalledArtifactContextPackageReader"/>.
/// </summary>
public sealed class NullDriftPackageContextReader : IDriftPackageContextReader
{
    /// <summary>
    /// Returns no observation for every commission, which is not the same as reporting an empty
    /// installed graph.
    /// </summary>
    public PackageContextObservation? Read(LoftCommission commission) => null;
}
