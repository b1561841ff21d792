/*
 * Maps each dependency kind to the family name its reachability findings are reported under.
 * ReachabilityAdmission rejects any alert whose Family differs from this mapping for its
 * dependency's kind.
 */
namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// The family name each dependency kind reports its reachability findings under.
/// </summary>
public static class ReachabilityFamilies
{
    public const string MllpListener = "dependency-mllp-listener";
    public const string Sftp = "dependency-sftp";
    public const string FhirBase = "dependency-fhir-base";
    public const string EngineDatastore = "dependency-engine-datastore";

    /// <summary>
    /// A kind outside the four named here yields "dependency-unknown" instead of throwing.
    /// </summary>
    public static string For(LoftDependencyKind kind) => kind switch
    {
        LoftDependencyKind.MllpListener => MllpListener,
        LoftDependencyKind.Sftp => Sftp,
        LoftDependencyKind.FhirBase => FhirBase,
        LoftDependencyKind.EngineDatastore => EngineDatastore,
        _ => "dependency-unknown",
    };
}
