using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Scoped per-request container holding the authenticated tenant's identity.
/// Populated by TenantMiddleware from parsed JWT claims.
/// </summary>
public class TenantContext
{
    /// <summary>Supabase user ID (JWT "sub" claim).</summary>
    public string? UserId { get; set; }

    /// <summary>Organization ID (from JWT "org_id" or "app_metadata.org_id").</summary>
    public string? OrgId { get; set; }

    /// <summary>User email address.</summary>
    public string? Email { get; set; }

    /// <summary>Resolved RBAC role within the organization.</summary>
    public LoftRole? Role { get; set; }

    /// <summary>Subscription tier string (e.g. "pro", "enterprise", "free").</summary>
    public string? SubscriptionTier { get; set; }

    /// <summary>
    /// Resolved Loft entitlement snapshot for the workspace (capabilities, addons, source).
    /// Null before SubscriptionRefreshMiddleware has run for the request.
    /// </summary>
    public Services.Billing.EntitlementSnapshot? Entitlement { get; set; }

    /// <summary>The original JWT token string for forwarding to Supabase Edge Functions.</summary>
    public string? JwtToken { get; set; }

    /// <summary>Whether the request has been authenticated with a valid JWT.</summary>
    public bool IsAuthenticated => UserId is not null;
}
