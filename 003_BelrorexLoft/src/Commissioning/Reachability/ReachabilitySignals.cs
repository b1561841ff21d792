namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Live reachability signal identifiers Belrorex Loft emits to Belrorex's shared
/// alert/intelligence machinery. Local and inspectable — never refs, review
/// packets, or promotions.
/// </summary>
public static class ReachabilitySignals
{
    /// <summary>
    /// Each failure signal has a matching recovery signal, so an open alert can be closed by the
    /// same dependency.
    /// </summary>
    public const string DependencyUnreachable = "LOFT_REACHABILITY_DEPENDENCY_UNREACHABLE";
    public const string DependencyRecovered = "LOFT_REACHABILITY_DEPENDENCY_RECOVERED";
    public const string AuthenticationFailed = "LOFT_REACHABILITY_AUTHENTICATION_FAILED";
    public const string AuthenticationRecovered = "LOFT_REACHABILITY_AUTHENTICATION_RECOVERED";
    /// <summary>
    /// Identity change has no recovery pair; it reports a change, not an outage.
    /// </summary>
    public const string DependencyIdentityChanged = "LOFT_REACHABILITY_DEPENDENCY_IDENTITY_CHANGED";
}
