namespace Belrorex.Bridge.Configuration;

/// <summary>
/// The defaults every Belrorex service host starts with: health checks (a "self" liveness check)
/// and the HTTP client factory the outbound clients are made from.
/// </summary>
public static class ServiceDefaultsExtensions
{
    /// <summary>Adds the service defaults.</summary>
    public static TBuilder AddServiceDefaults<TBuilder>(this TBuilder builder)
        where TBuilder : IHostApplicationBuilder
    {
        builder.Services.AddHealthChecks()
            .AddCheck("self", () => Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckResult.Healthy(), ["live"]);
        builder.Services.AddHttpClient();
        return builder;
    }
}
