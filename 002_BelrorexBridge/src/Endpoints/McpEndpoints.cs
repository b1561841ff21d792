/*
 * Maps a GET route that reports which MCP tools the current tenant may use, together with its
 * subscription tier, wrapped in the shared ApiResponse envelope. The tenant's effective
 * capabilities are passed to the tool advertiser, which decides the allowed tools.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;

using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Services.Mcp;

namespace Belrorex.Bridge.Endpoints;

public sealed record LumenEnrollmentStartRequest
{
    public required string TenantId { get; init; }
    public required string DisplayName { get; init; }
}

/// <summary>
/// Local enrollment removal result.
/// </summary>
public sealed record LocalEnrollmentRemoval
{
    public required bool Removed { get; init; }
    public required string Message { get; init; }
}

/// <summary>
/// MCP (Model Context Protocol) API endpoints.
/// </summary>
public static class McpEndpoints
{
    public static RouteGroupBuilder MapMcpEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/mcp/tools", (
                [FromServices] TenantContext tenant, 
                [FromServices] IMcpToolAdvertiser advertiser) =>
            {
                // Without an entitlement, an empty ordinal set is passed, so the advertiser
                // receives no capabilities to match.
                var effectiveCapabilities = tenant.Entitlement?.EffectiveCapabilities ?? new HashSet<string>(StringComparer.Ordinal);
                var allowedTools = advertiser.GetEntitledTools(effectiveCapabilities);
                
                // Tier falls back to "free" when the tenant has no subscription tier.
                return Results.Ok(ApiResponse<McpToolAdvertisementResponse>.Ok(new McpToolAdvertisementResponse
                {
                    Tools = allowedTools.ToList(),
                    Tier = tenant.SubscriptionTier ?? "free"
                }));
            })
            .Produces<ApiResponse<McpToolAdvertisementResponse>>();

        // Returning the group lets callers chain further mappings.
        return group;
    }
}
