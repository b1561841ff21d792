namespace Belrorex.Bridge.Configuration;

/// <summary>
/// The HTTP client the Bridge uses to reach the Belrorex gateway in front of it. The gateway's base
/// URL comes from the environment variable <c>BELROREX_GATEWAY_BASE_URL</c> (the start banner prints it);
/// without it the client has no base address.
/// </summary>
public static class BelrorexGatewayClientExtensions
{
    /// <summary>The environment variable naming the gateway's base URL.</summary>
    public const string BaseUrlVariable = "BELROREX_GATEWAY_BASE_URL";

    /// <summary>The name of the gateway's HTTP client (<see cref="IHttpClientFactory.CreateClient(string)"/>).</summary>
    public const string ClientName = "belrorex-gateway";

    /// <summary>Registers the named gateway client, its base address taken from <c>BELROREX_GATEWAY_BASE_URL</c>.</summary>
    public static IServiceCollection AddBelrorexGatewayClient(this IServiceCollection services)
    {
        services.AddHttpClient(ClientName, client =>
        {
            if (Uri.TryCreate(Environment.GetEnvironmentVariable(BaseUrlVariable), UriKind.Absolute, out var baseUrl))
                client.BaseAddress = baseUrl;
        });
        return services;
    }
}
