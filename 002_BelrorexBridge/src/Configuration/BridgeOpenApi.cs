using Microsoft.OpenApi;

namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Machine-readable contract for the bridge's HTTP surface, consumed by the desktop apps
/// (TypeScript clients) and the Python MCP server.
///
/// <para>Contract scope is <c>MapControllers()</c> only (ControllerBase + [Api]Controller). Three
/// groups still live outside it and are NOT described here until controller-lifted:
/// <list type="bullet">
///   <item><c>Program.cs</c> inline: <c>/api/events</c> (SSE), <c>/api/licensed/features</c>,
///   <c>/api/licensed/profiles</c>, <c>/api/license/customer/me</c> (raw ok+error shapes).</item>
///   <item><c>DashboardSessionApi</c> (dashboard-session guard, raw ok+error shapes).</item>
///   <item><c>EnterpriseServiceRegistration.MapEnterpriseEndpoints()</c> (enterprise-module API key,
///   file-backed <c>/api/enterprise/*</c>).</item>
/// </list>
/// Envelope convention where coverage exists: failures → BridgeApiResult (success:false).
/// </para>
/// </summary>
public static class BridgeOpenApi
{
    /// <summary>
    /// This name also forms the document URL, /swagger/bridge/swagger.json, so renaming it moves
    /// the endpoint clients fetch.
    /// </summary>
    public const string DocumentName = "bridge";

    /// <summary>
    /// Registers the generator and describes the controller-lifted surface. Pair every
    /// <c>AddBridgeOpenApi()</c> with <see cref="MapBridgeOpenApi"/> at the app level or the
    /// document never surfaces.
    /// </summary>
    public static IServiceCollection AddBridgeOpenApi(this IServiceCollection services)
    {
        // Exposes endpoint metadata to the API explorer that the Swagger generator reads.
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc(DocumentName, new OpenApiInfo
            {
                Title = "Belrorex Bridge API",
                Version = "v1",
                Description =
                    "Local sidecar HTTP contract consumed by the desktop apps, belrorex-gui, and " +
                    "the MCP transport. Failure responses use the ApiResponse envelope " +
                    "(success/data/error) with BridgeErrorCodes codes; tier-gated groups return " +
                    "402 SUBSCRIPTION_REQUIRED."
            });

            // Operation ids key the generated TypeScript bindings — method + route so each
            // stays stable and unique across controllers without hand-maintenance.
            options.CustomOperationIds(api => OperationIdFor(api));
        });

        return services;
    }

    /// <summary>
    /// Serves the document + SwaggerUI in Development only, so production never publishes
    /// the catalog.
    /// </summary>
    public static WebApplication MapBridgeOpenApi(this WebApplication app)
    {
        // Outside Development neither the JSON document nor the UI middleware is registered.
        if (!app.Environment.IsDevelopment())
        {
            return app;
        }

        app.UseSwagger();
        app.UseSwaggerUI(options =>
        {
            // Must match UseSwagger's default route, swagger/{documentName}/swagger.json, or the
            // UI finds no document.
            options.SwaggerEndpoint($"/swagger/{DocumentName}/swagger.json", "Belrorex Bridge API");
        });
        return app;
    }

    /// <summary>"get_api_tool_policy" — verb first keeps generated client method names readable.</summary>
    private static string OperationIdFor(Microsoft.AspNetCore.Mvc.ApiExplorer.ApiDescription api)
    {
        // A missing HTTP method falls back to "get".
        var method = (api.HttpMethod ?? "get").ToLowerInvariant();
        var raw = api.RelativePath ?? string.Empty;

        // One linear pass over the path: letters and digits are kept lowercased,
        // separators become underscores and everything else is dropped.
        var cleaned = new System.Text.StringBuilder(method.Length + 1 + raw.Length);
        // Example: GET "api/tool-policy" gives "get_api_tool_policy", and "api/items/{id}" gives
        // "get_api_items_id" with the braces dropped.
        cleaned.Append(method).Append('_');
        foreach (var ch in raw)
        {
            // IsLetterOrDigit also keeps non-ASCII letters and digits.
            if (char.IsLetterOrDigit(ch))
            {
                cleaned.Append(char.ToLowerInvariant(ch));
            }
            else if (ch is '/' or '-' or '.')
            {
                // Consecutive separators are not collapsed, so "a//b" gives "a__b".
                cleaned.Append('_');
            }
        }

        // Strips underscores left by a trailing separator. An empty path leaves just the method,
        // e.g. "get".
        return cleaned.ToString().TrimEnd('_');
    }
}
