using Belrorex.Bridge.Auth;

namespace Belrorex.Bridge.Services.Supabase;

/// <summary>
/// Produces Supabase HttpClients. CreateServiceRoleClient authenticates with the
/// service-role key. CreateUserScopedClient attaches the tenant's JWT with the
/// anon key when one is present, and otherwise authenticates with the anon key alone.
/// </summary>
public sealed class SupabaseClientFactory : ISupabaseClientFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SupabaseClientFactory> _logger;

    public SupabaseClientFactory(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<SupabaseClientFactory> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Each call returns a new client with its own default headers, so callers can add headers
    /// without affecting other clients.
    /// </summary>
    public HttpClient CreateServiceRoleClient()
    {
        var client = _httpClientFactory.CreateClient();
        var url = _configuration["Supabase:Url"] ?? "http://localhost:54321";
        var key = _configuration["Supabase:ServiceRoleKey"] ?? "";

        client.BaseAddress = new Uri(url);
        client.DefaultRequestHeaders.Add("apikey", key);
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        return client;
    }

    public HttpClient CreateUserScopedClient(TenantContext tenant)
    {
        // Without a tenant JWT, use an anon-key client so anonymous RLS
        // applies. With one, use an anon-key client carrying the user's
        // token so the user's Supabase RLS applies rather than the
        // service-role credentials.
        var client = _httpClientFactory.CreateClient();
        var url = _configuration["Supabase:Url"] ?? "http://localhost:54321";
        var anonKey = _configuration["Supabase:AnonKey"] ?? "";

        // tenant may be null. Both a null tenant and an empty token fall back to the anon key as
        // the bearer.
        var bearerToken = tenant?.JwtToken;
        if (string.IsNullOrEmpty(bearerToken))
        {
            _logger.LogDebug(
                "CreateUserScopedClient called without a JWT; returning anon-key client (tenant={TenantPresent})",
                tenant is not null);
            bearerToken = anonKey;
        }

        client.BaseAddress = new Uri(url);
        // apikey is always the anon key. Only the Authorization bearer differs between the JWT
        // case and the anon case.
        client.DefaultRequestHeaders.Add("apikey", anonKey);
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        return client;
    }
}
