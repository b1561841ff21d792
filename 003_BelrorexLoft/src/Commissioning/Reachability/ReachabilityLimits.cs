/*
 * Holds codes naming why a dependency could not be observed, each LOFT_REACHABILITY_ followed by
 * its member name in upper snake case.
 */
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Why a selected dependency could not be fairly observed.
/// </summary>
public static class ReachabilityLimits
{
    public const string CommissionNotSchedulable = "LOFT_REACHABILITY_COMMISSION_NOT_SCHEDULABLE";
    public const string NoDependenciesDeclared = "LOFT_REACHABILITY_NO_DEPENDENCIES_DECLARED";
    public const string NoProbeForKind = "LOFT_REACHABILITY_NO_PROBE_FOR_KIND";
    /// <summary>
    /// Shares its member name with MetadataDriftSignals.CredentialUnresolvable, but the values
    /// differ, so the two never compare equal.
    /// </summary>
    public const string CredentialUnresolvable = "LOFT_REACHABILITY_CREDENTIAL_UNRESOLVABLE";
    /// <summary>
    /// MLLP, SFTP and datastore each have their own not-observed code rather than one shared code.
    /// </summary>
    public const string MllpAcceptanceNotObserved = "LOFT_REACHABILITY_MLLP_ACCEPTANCE_NOT_OBSERVED";
    public const string SftpAuthenticationNotObserved = "LOFT_REACHABILITY_SFTP_AUTHENTICATION_NOT_OBSERVED";
    public const string DatastoreSessionNotObserved = "LOFT_REACHABILITY_DATASTORE_SESSION_NOT_OBSERVED";
    /// <summary>
    /// Likewise distinct from MetadataDriftSignals.CapabilityUnreadable, whose value begins
    /// LOFT_DRIFT_.
    /// </summary>
    public const string CapabilityUnreadable = "LOFT_REACHABILITY_CAPABILITY_UNREADABLE";
}
