using System.Security.Claims;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Extracts tenant claims from a validated Supabase JWT and populates
/// the scoped TenantContext for downstream services.
/// </summary>
public class TenantMiddleware
{
    private readonly RequestDelegate _next;

    public TenantMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Only requests already authenticated by the JWT handler are populated. Others leave UserId
    /// null, so IsAuthenticated stays false.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, TenantContext tenantContext)
    {
        // Only populate if the JWT bearer middleware has already authenticated
        if (context.User.Identity?.IsAuthenticated == true)
        {
            // The JWT handler's default claim mapping can rename "sub" and "email" to these long
            // claim types, so the mapped form is checked first and the raw name second.
            tenantContext.UserId = context.User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                                   ?? context.User.FindFirstValue("sub");
            // "app_metadata.org_id" is looked up as a literal claim type, not as a nested path.
            tenantContext.OrgId = context.User.FindFirstValue("org_id")
                                  ?? context.User.FindFirstValue("app_metadata.org_id");
            tenantContext.Email = context.User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                                  ?? context.User.FindFirstValue("email");
            tenantContext.SubscriptionTier = context.User.FindFirstValue("subscription_tier")
                                             ?? context.User.FindFirstValue("app_metadata.subscription_tier");

            // Preserve the original JWT for forwarding to Edge Functions
            var authHeader = context.Request.Headers.Authorization.ToString();
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // The scheme match ignores case and the token is trimmed. "bearer abc " gives
                // "abc". A token supplied any other way is not stored.
                tenantContext.JwtToken = authHeader["Bearer ".Length..].Trim();
            }
        }

        await _next(context);
    }
}
