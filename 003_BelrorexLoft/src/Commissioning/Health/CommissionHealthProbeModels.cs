namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Why a commissioned fact could not be observed this pass — already typed, with a
/// citable reason. Each value surfaces as `NotObservable`, a state with its own
/// colour and its own human reading, never a failure.
/// </summary>
public static class LoftHealthCoverageLimits
{
    /// <summary>
    /// Both values surface as NotObservable, never as a failure, so adding one here must not make a
    /// pass report broken.
    /// </summary>
    public const string NoFamilyClaimsAssertion = "LOFT_COVERAGE_NO_FAMILY_CLAIMS_ASSERTION";
    public const string MutatingProbeRefused = "LOFT_COVERAGE_MUTATING_PROBE_REFUSED";
}

/// <summary>Why a run as a whole could not reach a family's read probes.</summary>
public static class LoftHealthRunLimits
{
    /// <summary>
    /// A run-wide limit: it stops every read probe of a family at once, unlike the per-fact limits
    /// above.
    /// </summary>
    public const string CredentialUnresolved = "LOFT_COVERAGE_CREDENTIAL_UNRESOLVED";
}
