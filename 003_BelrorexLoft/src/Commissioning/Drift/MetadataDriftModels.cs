namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The closed catalogue of metadata drift families. Parsing a caller-supplied
/// family name is therefore a match against this catalogue rather than a rule
/// engine over free text: an unknown family is refused, and a recognized family
/// whose evidence was not commissioned is declared not commissioned rather than
/// swept against nothing.
/// </summary>
public static class MetadataDriftFamilies
{
    /// <summary>
    /// These strings are persisted and matched exactly; a name outside this list is refused.
    /// </summary>
    public const string EndpointPublication = "endpoint-publication";
    public const string CapabilityClaims = "capability-claims";
    public const string PackageContext = "package-context";
    public const string SmartDiscovery = "smart-discovery";
    public const string OidcDiscovery = "oidc-discovery";
    public const string IssuerAudienceScope = "issuer-audience-scope";
    public const string JwksRotation = "jwks-rotation";
    public const string TransportPosture = "transport-posture";
    public const string RedirectBehavior = "redirect-behavior";
    public const string CredentialExpiry = "credential-expiry";
}

/// <summary>
/// Whether an observed change alerts a human or is a condition the operator
/// already expected and told LOFT about.
/// </summary>
public enum MetadataDriftClassification
{
    /// <summary>
    /// An expected surface that is absent, a value the commission declared
    /// acceptable, or a credential notice already delivered for the same expiry
    /// instant. Recorded quietly.
    /// </summary>
    Benign,

    /// <summary>
    /// A change to commissioned meaning. Alerted and retained with a baseline
    /// reference rather than silently replaced, and ranked ahead of routine
    /// drift wherever findings are displayed or exported.
    /// </summary>
    Breaking
}

/// <summary>
/// The outcome of one manual or scheduled sweep for one commission.
/// </summary>
public enum MetadataDriftRunOutcome
{
    /// <summary>The sweep ran, whether it found changes or observed them healthy.</summary>
    Swept,

    /// <summary>The schedule would not let a check begin now; ordinary.</summary>
    Waiting,

    /// <summary>
    /// The commission could not be checked or alerted on. Distinct from
    /// <see cref="Waiting"/> because waiting resolves itself and this does not.
    /// </summary>
    Blocked
}

/// <summary>
/// Stable typed outcome codes for a drift sweep.
/// </summary>
public static class MetadataDriftLimits
{
    /// <summary>
    /// The first healthy observation was recorded as the baseline and reported no changes.
    /// </summary>
    public const string BaselineEstablished = "LOFT_DRIFT_BASELINE_ESTABLISHED";
    /// <summary>
    /// The commission covers none of this family's assertion kinds, so the family is refused
    /// instead of swept.
    /// </summary>
    public const string FamilyNotCommissioned = "LOFT_DRIFT_FAMILY_NOT_COMMISSIONED";
    /// <summary>
    /// The commission's state or schedule does not allow a sweep.
    /// </summary>
    public const string CommissionNotSchedulable = "LOFT_DRIFT_COMMISSION_NOT_SCHEDULABLE";
    /// <summary>
    /// The family's surface was not observed, which is different from being observed with no
    /// change.
    /// </summary>
    public const string SurfaceNotObserved = "LOFT_DRIFT_SURFACE_NOT_OBSERVED";
}
