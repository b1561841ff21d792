using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.Direct;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// The <c>/v3/*</c> MCP consumer routes (ADR-055): the MCP tools as HTTP calls, marshalled
/// by <see cref="IMcpConsumerService"/> over the same Core services as <c>/api</c>, plus the
/// agent-persona profiles and sessions (ADR-044) the MCP consumer works under.
/// </summary>
public static class McpConsumerEndpoints
{
    /// <summary>Maps the <c>/v3</c> routes.</summary>
    public static IEndpointRouteBuilder MapMcpConsumerEndpoints(IEndpointRouteBuilder app)
    {
        var v3 = app.MapGroup("/v3");

        v3.MapGet("/tools", ([FromServices] IMcpConsumerService mcp) =>
                Results.Ok(ApiResponse<McpToolAdvertisementResponse>.Ok(mcp.ListTools())))
            .Produces<ApiResponse<McpToolAdvertisementResponse>>();

        v3.MapPost("/tools/generate_message", async (McpGenerateMessageArgs args, [FromServices] IMcpConsumerService mcp) =>
                ApiResults.FromResult(await mcp.GenerateMessageAsync(args)))
            .Produces<ApiResponse<McpGenerateMessageResult>>();

        v3.MapPost("/tools/validate_message", async (
                McpValidateMessageArgs args, [FromServices] IMcpConsumerService mcp, CancellationToken ct) =>
            string.IsNullOrWhiteSpace(args.Message)
                ? ApiResults.BadRequest("INVALID_REQUEST", "A message to validate is required.")
                : ApiResults.FromResult(await mcp.ValidateMessageAsync(args, ct)))
            .Produces<ApiResponse<McpValidateMessageResult>>();

        v3.MapPost("/tools/deidentify_message", async (
                McpDeidentifyMessageArgs args, [FromServices] IMcpConsumerService mcp, CancellationToken ct) =>
            string.IsNullOrWhiteSpace(args.Message)
                ? ApiResults.BadRequest("INVALID_REQUEST", "A message to de-identify is required.")
                : ApiResults.FromResult(await mcp.DeidentifyMessageAsync(args, ct)))
            .Produces<ApiResponse<McpDeidentifyMessageResult>>();

        v3.MapGet("/personas", async ([FromServices] IPersonaProfileStore store, CancellationToken ct) =>
                Results.Ok(ApiResponse<IReadOnlyList<PersonaProfile>>.Ok(await store.ListAsync(ct))))
            .Produces<ApiResponse<IReadOnlyList<PersonaProfile>>>();

        v3.MapGet("/personas/{personaId}", async (string personaId, [FromServices] IPersonaProfileStore store, CancellationToken ct) =>
                await store.GetAsync(personaId, ct) is { } profile
                    ? Results.Ok(ApiResponse<PersonaProfile>.Ok(profile))
                    : ApiResults.NotFound($"No persona '{personaId}'."))
            .Produces<ApiResponse<PersonaProfile>>();

        v3.MapPut("/personas/{personaId}", async (
            string personaId, PersonaProfile profile, [FromServices] IPersonaProfileStore store, CancellationToken ct) =>
        {
            if (!store.IsValidId(personaId))
                return ApiResults.BadRequest("INVALID_PARAMETER", "A persona id holds letters, digits, '-' and '_' only.");

            var saved = profile with { Id = personaId };
            await store.SaveAsync(saved, ct);
            return Results.Ok(ApiResponse<PersonaProfile>.Ok(saved));
        })
        .Produces<ApiResponse<PersonaProfile>>();

        // Starting a session fills this request's session context, so the baselines answered are
        // those of the persona's interface group.
        v3.MapPost("/sessions", async (
            StartPersonaSessionRequest request,
            TenantContext tenant,
            [FromServices] IPersonaSessionBridge sessions,
            [FromServices] PersonaBaselineService baselines,
            CancellationToken ct) =>
        {
            var session = await sessions.StartAsync(request.PersonaId, ct);
            if (session.IsFailure)
                return ApiResults.NotFound(session.Error.Code, session.Error.Message);

            var orgId = Guid.TryParse(tenant.OrgId, out var parsed) ? parsed : Guid.Empty;
            var groupBaselines = await baselines.GetBaselinesAsync(orgId, ct);
            if (groupBaselines.IsFailure)
                return ApiResults.BadRequest(groupBaselines.Error.Code, groupBaselines.Error.Message);

            return Results.Ok(ApiResponse<PersonaSessionResponse>.Ok(new PersonaSessionResponse(session.Value, groupBaselines.Value)));
        })
        .Produces<ApiResponse<PersonaSessionResponse>>();

        v3.MapDelete("/sessions/{sessionId}", async (string sessionId, [FromServices] IPersonaSessionBridge sessions, CancellationToken ct) =>
                Results.Ok(ApiResponse<EndPersonaSessionResponse>.Ok(new EndPersonaSessionResponse(sessionId, await sessions.EndAsync(sessionId, ct)))))
            .Produces<ApiResponse<EndPersonaSessionResponse>>();

        return app;
    }
}
