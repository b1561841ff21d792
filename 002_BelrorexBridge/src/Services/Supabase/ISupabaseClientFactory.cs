using Belrorex.Bridge.Auth;

namespace Belrorex.Bridge.Services.Supabase;

/// <summary>
/// HTTP clients for the Supabase REST API.
/// </summary>
public interface ISupabaseClientFactory
{
    /// <summary>A client authorised with the service-role key (bypasses row-level security).</summary>
    HttpClient CreateServiceRoleClient();

    /// <summary>A client authorised as the request's user (their JWT), or as anonymous without one.</summary>
    HttpClient CreateUserScopedClient(TenantContext tenant);
}
