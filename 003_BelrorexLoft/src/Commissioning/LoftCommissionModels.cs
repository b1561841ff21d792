namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Lifecycle state for one endpoint or one endpoint pair. A commission is
/// never the whole fleet; each unit carries its own state and effective date.
/// </summary>
public enum LoftCommissionState
{
    /// <summary>
    /// Only an Active commission is eligible for checks and dependency declarations.
    /// </summary>
    Active,
    Paused,
    /// <summary>
    /// Reached by a sweep once the expiry instant has passed.
    /// </summary>
    Expired,
    Revoked
}

public static class LoftCoverageLimits
{
    /// <summary>
    /// Coverage limit codes explain why a commission contributes no coverage; callers match on the
    /// exact strings.
    /// </summary>
    public const string CommissionNotActive = "LOFT_COVERAGE_COMMISSION_NOT_ACTIVE";
    public const string CommissionExpired = "LOFT_COVERAGE_COMMISSION_EXPIRED";
    public const string NoInScopeApplicability = "LOFT_COVERAGE_NO_IN_SCOPE_APPLICABILITY";
    public const string CredentialUnbound = "LOFT_COVERAGE_CREDENTIAL_UNBOUND";
    public const string NoCommissionedBaseline = "LOFT_COVERAGE_NO_COMMISSIONED_BASELINE";
}
