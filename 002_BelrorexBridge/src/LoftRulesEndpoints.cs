/*
 * Exposes HTTP endpoints to list, read, create and delete alert rules, with rules identified by
 * name in the route, plus a reload that rebuilds rules from configuration. Each handler resolves
 * IAlertRuleService per request, maps AlertRuleInfo results to AlertRuleResponse and wraps them in
 * the ApiResponse envelope, using the NOT_FOUND and VALIDATION_ERROR codes for failures. The
 * handlers share no state, and MapRuleResponse is the common conversion for single-rule results.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Services;

namespace Belrorex.Bridge;

/// <summary>
/// Minimal API endpoint group for Loft alert rule operations.
/// </summary>
public static class LoftRulesEndpoints
{
    /// <summary>
    /// Maps Loft Rules API endpoints onto the given route group.
    /// </summary>
    public static RouteGroupBuilder MapLoftRulesEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/rules", async ([FromServices] IAlertRuleService ruleService) =>
        {
            var rules = await ruleService.ListAsync();

            // Same projection as MapRuleResponse, materialised with ToList so an empty rule set
            // still returns 200 with an empty list.
            var responses = rules.Select(r => new AlertRuleResponse
            {
                Name = r.Name,
                Type = r.Type,
                Enabled = r.Enabled,
                State = r.State,
                Description = r.Description,
                InterfaceId = r.InterfaceId,
                PartnerId = r.PartnerId,
                Condition = r.Condition,
                LastEvaluatedAt = r.LastEvaluatedAt,
                LastFiredAt = r.LastFiredAt,
                CreatedAt = r.CreatedAt
            }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<AlertRuleResponse>>.Ok(responses));
        });

        group.MapGet("/loft/rules/{name}", async (string name, [FromServices] IAlertRuleService ruleService) =>
        {
            var rule = await ruleService.GetAsync(name);
            // A missing rule gives 404 with the NOT_FOUND code in the envelope.
            if (rule is null)
                return Results.NotFound(ApiResponse<AlertRuleResponse>.Fail("NOT_FOUND", $"Rule '{name}' not found."));

            return Results.Ok(ApiResponse<AlertRuleResponse>.Ok(MapRuleResponse(rule)));
        });

        group.MapPost("/loft/rules", async (
            CreateAlertRuleApiRequest request,
            [FromServices] IAlertRuleService ruleService) =>
        {
            // Name is checked before Type, so a request missing both reports only the Name error.
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(ApiResponse<AlertRuleResponse>.Fail("VALIDATION_ERROR", "Name is required."));
            if (string.IsNullOrWhiteSpace(request.Type))
                return Results.BadRequest(ApiResponse<AlertRuleResponse>.Fail("VALIDATION_ERROR", "Type is required."));

            var result = await ruleService.CreateAsync(new CreateAlertRuleRequest
            {
                Name = request.Name,
                Type = request.Type,
                Description = request.Description,
                InterfaceId = request.InterfaceId,
                PartnerId = request.PartnerId,
                Condition = request.Condition,
                Enabled = request.Enabled
            });

            // The Location header uses the rule's name, matching how the get and delete routes
            // look rules up.
            return Results.Created($"/api/loft/rules/{result.Name}", ApiResponse<AlertRuleResponse>.Ok(MapRuleResponse(result)));
        });

        group.MapDelete("/loft/rules/{name}", async (string name, [FromServices] IAlertRuleService ruleService) =>
        {
            var deleted = await ruleService.DeleteAsync(name);
            // A false result from DeleteAsync is reported as not found, otherwise the response is
            // 204 with no body.
            if (!deleted)
                return Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Rule '{name}' not found."));

            return Results.NoContent();
        });

        group.MapPost("/loft/rules/reload", async ([FromServices] IAlertRuleService ruleService) =>
        {
            // Reload must finish before ListAsync so that Count reflects the rule set just loaded
            // from configuration.
            await ruleService.ReloadFromConfigAsync();
            var rules = await ruleService.ListAsync();

            return Results.Ok(ApiResponse<ReloadResponse>.Ok(new ReloadResponse
            {
                Message = "Rules reloaded from configuration.",
                Count = rules.Count
            }));
        });

        return group;
    }

    /// <summary>
    /// Used by the get and create handlers so both return the same rule shape.
    /// </summary>
    private static AlertRuleResponse MapRuleResponse(AlertRuleInfo r) => new()
    {
        Name = r.Name,
        Type = r.Type,
        Enabled = r.Enabled,
        State = r.State,
        Description = r.Description,
        InterfaceId = r.InterfaceId,
        PartnerId = r.PartnerId,
        Condition = r.Condition,
        LastEvaluatedAt = r.LastEvaluatedAt,
        LastFiredAt = r.LastFiredAt,
        CreatedAt = r.CreatedAt
    };
}
