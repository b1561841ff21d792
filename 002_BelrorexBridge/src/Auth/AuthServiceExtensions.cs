/*
 * Wires up authentication, authorization and identity providers. AddBelrorexAuth registers JWT
 * bearer validation and the API key scheme behind a policy scheme that picks one of them per
 * request. It then defines the role policies and chooses an API key validator from configuration.
 * AddAuthProvider registers a cloud or local IAuthProvider, which the scoped EffectiveTier added
 * by AddBelrorexAuth depends on, so both must be called. The two Use methods add the tenant and
 * subscription-refresh middleware to the pipeline.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;
using WorkOS;
using Belrorex.Core.Application.Interfaces.Subscription;
using Belrorex.Core.Application.Services.Licensing;
using Belrorex.Core.Application.Services.Subscription;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

public static class AuthServiceExtensions
{
    /// <summary>
    /// Registers Supabase JWT authentication and the multi-scheme authorization
    /// policy with all Loft-specific RBAC policies.
    /// </summary>
    public static IServiceCollection AddBelrorexAuth(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        var jwtSection = configuration.GetSection("Supabase");
        services.Configure<SupabaseJwtOptions>(jwtSection);

        // Both are per request, and EffectiveTier reads the TenantContext of the same scope.
        services.AddScoped<TenantContext>();
        services.AddScoped<IEffectiveTier, EffectiveTier>();

        var jwtSecret = configuration["Supabase:JwtSecret"];
        // Outside Development a missing secret stops startup here, so the fallback below can only
        // take effect in Development.
        if (string.IsNullOrEmpty(jwtSecret) && !environment.IsDevelopment())
        {
            throw new InvalidOperationException(
                "Supabase:JwtSecret is not configured. The Bridge refuses to start in the " +
                $"'{environment.EnvironmentName}' environment without an explicit JWT signing " +
                "secret; the built-in fallback is the well-known Supabase local-dev default " +
                "and is only permitted in Development. Set the Supabase:JwtSecret " +
                "configuration value (or the Supabase__JwtSecret environment variable).");
        }

        var secret = string.IsNullOrEmpty(jwtSecret)
            ? "your-super-secret-jwt-token-with-at-least-32-characters-long"
            : jwtSecret;
        // The secret's UTF-8 bytes form the symmetric key that every bearer token signature is
        // checked against.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret));
        // An empty URL turns off issuer validation below.
        var supabaseUrl = configuration["Supabase:Url"] ?? "";

        services.AddAuthentication(options =>
        {
            // Both defaults point at the policy scheme, so authentication and challenges are
            // routed by its selector.
            options.DefaultAuthenticateScheme = "MultiScheme";
            options.DefaultChallengeScheme = "MultiScheme";
        })
        .AddJwtBearer("Bearer", options =>
        {
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = !string.IsNullOrEmpty(supabaseUrl),
                ValidIssuer = supabaseUrl.TrimEnd('/') + "/auth/v1",
                ValidateAudience = false,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(1)
            };
        })
        .AddScheme<ApiKeyAuthOptions, ApiKeyAuthHandler>(ApiKeyAuthOptions.SchemeName, _ => { })
        .AddPolicyScheme("MultiScheme", "JWT or API Key", options =>
        {
            // The presence of the header alone chooses the API key scheme, so an empty header
            // fails there rather than falling back to bearer tokens.
            options.ForwardDefaultSelector = context =>
                context.Request.Headers.ContainsKey(ApiKeyAuthOptions.HeaderName)
                    ? ApiKeyAuthOptions.SchemeName
                    : "Bearer";
        });

        services.AddAuthorization(options =>
        {
            options.AddPolicy("Authenticated", policy =>
                policy.RequireAuthenticatedUser());

            // Requires org_id to be present.
            options.AddPolicy("OrgMember", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("org_id"));

            // Loft-specific policies
            options.AddPolicy("LoftViewer", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("org_id")
                .AddRequirements(new RoleRequirement(LoftRole.Viewer)));

            // Like the viewer policy, each Loft policy adds a RoleRequirement for its role on top
            // of the org_id check, and RoleRequirementHandler, registered below, evaluates it.
            options.AddPolicy("LoftOperator", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("org_id")
                .AddRequirements(new RoleRequirement(LoftRole.Operator)));

            options.AddPolicy("LoftEditor", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("org_id")
                .AddRequirements(new RoleRequirement(LoftRole.Editor)));

            options.AddPolicy("LoftAdmin", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("org_id")
                .AddRequirements(new RoleRequirement(LoftRole.Admin)));
        });

        services.AddHttpContextAccessor();
        // Registered as scoped, so a new handler instance is created for each request scope.
        services.AddScoped<IAuthorizationHandler, RoleRequirementHandler>();

        var loftProvider = configuration["Loft:Database:Provider"];
        var loftConnectionString = configuration["Loft:Database:ConnectionString"];
        // The provider must equal "postgres" exactly, case-sensitive. Any other value, or a blank
        // connection string, selects the in-memory validator, which is built with no keys, so
        // every API key is rejected.
        if (loftProvider == "postgres" && !string.IsNullOrEmpty(loftConnectionString))
        {
            services.AddSingleton<IApiKeyValidator>(new SupabaseApiKeyValidator(loftConnectionString));
        }
        else
        {
            services.AddSingleton<IApiKeyValidator>(new InMemoryApiKeyValidator());
        }

        return services;
    }

    public static IServiceCollection AddAuthProvider(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The configuration value wins over the raw environment variable; with neither set, the
        // mode is local.
        var authMode = configuration["BELROREX_AUTH_MODE"]
            ?? Environment.GetEnvironmentVariable("BELROREX_AUTH_MODE")
            ?? "local";

        // Only "cloud", in any letter case, selects the Supabase provider; every other value is
        // treated as local.
        if (string.Equals(authMode, "cloud", StringComparison.OrdinalIgnoreCase))
        {
            // Cloud (Bridge) mode: Supabase-backed auth provider.
            services.AddScoped<IAuthProvider, SupabaseAuthProvider>();
        }
        else
        {
            // Local/API mode: identity is validated locally via the license key
            // or a local profile.
            services.Replace(new ServiceDescriptor(typeof(ITimeProvider), typeof(SystemTimeProvider), ServiceLifetime.Singleton));
            // TryAdd keeps a registration made earlier, while the Replace calls around it remove
            // the first existing registration of that service type and add this one.
            services.TryAddSingleton<IOnPremModeProvider, OnPremModeProvider>();
            services.TryAddSingleton<ILicensePublicKeyProvider, EnvironmentLicensePublicKeyProvider>();
            services.Replace(new ServiceDescriptor(typeof(LicenseKeyValidator), typeof(LicenseKeyValidator), ServiceLifetime.Singleton));
            // Registered as a singleton here, unlike the scoped cloud provider.
            services.AddSingleton<IAuthProvider, LocalProfileAuthProvider>();
        }
        // Keep an in-memory token store available for stateful token exchange flows.
        services.AddSingleton<IOAuthTokenStore, InMemoryOAuthTokenStore>();
        // Register the WorkOS client once so it can be injected into per-request SSO handlers.
        var workosApiKey = configuration["WORKOS_API_KEY"] ?? Environment.GetEnvironmentVariable("WORKOS_API_KEY");
        // With a blank key, no WorkOSClient is registered at all.
        if (!string.IsNullOrWhiteSpace(workosApiKey))
        {
            services.AddSingleton(new WorkOSClient(new WorkOSOptions { ApiKey = workosApiKey }));
        }
        // TryAdd leaves any factory registered earlier in place. Scoped: it reads the scoped enterprise repository.
        services.TryAddScoped<ISsoProviderFactory, SsoProviderFactory>();
        return services;
    }
    /// <summary>
    /// Adds the tenant context middleware to the pipeline.
    /// </summary>
    public static IApplicationBuilder UseTenantContext(this IApplicationBuilder app)
    {
        return app.UseMiddleware<TenantMiddleware>();
    }

    public static IApplicationBuilder UseSubscriptionRefresh(this IApplicationBuilder app)
    {
        return app.UseMiddleware<SubscriptionRefreshMiddleware>();
    }
}
