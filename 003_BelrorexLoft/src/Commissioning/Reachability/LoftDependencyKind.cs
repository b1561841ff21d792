using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Closed set of reachability dependency kinds Loft may probe. Other families stay
/// outside reachability until a kind is deliberately added with tests.
/// </summary>
public enum LoftDependencyKind
{
    /// <summary>
    /// A closed set: adding a kind also needs a probe, since a kind with no probe reports
    /// NoProbeForKind.
    /// </summary>
    MllpListener = 0,
    Sftp = 1,
    FhirBase = 2,
    EngineDatastore = 3
}
