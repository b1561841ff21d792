/*
 * Registers HTTP routes on a caller-supplied route group: reading, approving and rejecting healing
 * rules, viewing the review queue and audit trail, and inspecting or resetting per-interface
 * circuit breakers. Each handler resolves IHealingRuleService from dependency injection, delegates
 * to it, and wraps the outcome in ApiResponse. Reads return 200, with 404 only when a single rule
 * lookup comes back null. Writes first validate required request fields, then turn a failed
 * service result into a 400 carrying a route-specific error code and the error's string form.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Healing;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Bridge.Endpoints;

public static class HealingEndpoints
{
    /// <summary>
    /// Returns the same group so the caller can keep chaining mappings onto it.
    /// </summary>
    public static RouteGroupBuilder MapHealingEndpoints(this RouteGroupBuilder group)
    {
        // All three filters are optional query-string values; unset ones are passed into the query
        // as null, so how missing filters are handled is decided by the service.
        group.MapGet("/loft/healing/rules", async (
                string? interfaceId,
                HealingRuleState? state,
                string? ruleType,
                [FromServices] IHealingRuleService service) =>
            {
                var query = new HealingRuleQuery
                {
                    InterfaceId = interfaceId,
                    State = state,
                    RuleType = ruleType,
                };

                var rules = await service.GetRulesAsync(query);
                return Results.Ok(ApiResponse<IReadOnlyList<HealingRuleDto>>.Ok(rules));
            });

        group.MapGet("/loft/healing/rules/{id}", async (
                string id,
                [FromServices] IHealingRuleService service) =>
            {
                var rule = await service.GetRuleAsync(id);
                // A null lookup is the only case mapped to 404, and the message echoes the
                // requested id back.
                if (rule is null)
                    return Results.NotFound(ApiResponse<HealingRuleDto>.Fail("NOT_FOUND", $"Healing rule '{id}' not found"));

                return Results.Ok(ApiResponse<HealingRuleDto>.Ok(rule));
            });

        group.MapPost("/loft/healing/rules/{id}/approve", async (
                string id,
                ApproveRuleRequest request,
                [FromServices] IHealingRuleService service) =>
            {
                // Blank or whitespace-only approvers are rejected here with VALIDATION_ERROR and
                // never reach the service.
                if (string.IsNullOrWhiteSpace(request.ApprovedBy))
                    return Results.BadRequest(ApiResponse<HealingRuleDto>.Fail("VALIDATION_ERROR", "approvedBy is required"));

                var result = await service.ApproveRuleAsync(id, request.ApprovedBy);
                // Every service-side failure becomes a 400 with APPROVE_FAILED and the error's
                // ToString text; the handler does not distinguish between kinds of failure.
                if (result.IsFailure)
                    return Results.BadRequest(ApiResponse<HealingRuleDto>.Fail("APPROVE_FAILED", result.Error.ToString()));

                return Results.Ok(ApiResponse<HealingRuleDto>.Ok(result.Value));
            });

        group.MapPost("/loft/healing/rules/{id}/reject", async (
                string id,
                RejectRuleRequest request,
                [FromServices] IHealingRuleService service) =>
            {
                // Rejection needs both an actor and a reason, checked in this order. A request
                // missing both reports only the rejectedBy error.
                if (string.IsNullOrWhiteSpace(request.RejectedBy))
                    return Results.BadRequest(ApiResponse<HealingRuleDto>.Fail("VALIDATION_ERROR", "rejectedBy is required"));

                if (string.IsNullOrWhiteSpace(request.Reason))
                    return Results.BadRequest(ApiResponse<HealingRuleDto>.Fail("VALIDATION_ERROR", "reason is required"));

                var result = await service.RejectRuleAsync(id, request.RejectedBy, request.Reason);
                // Failures after validation surface as REJECT_FAILED with the service's error
                // text, mirroring the approve route.
                if (result.IsFailure)
                    return Results.BadRequest(ApiResponse<HealingRuleDto>.Fail("REJECT_FAILED", result.Error.ToString()));

                return Results.Ok(ApiResponse<HealingRuleDto>.Ok(result.Value));
            });

        group.MapGet("/loft/healing/queue", async ([FromServices] IHealingRuleService service) =>
            {
                var queue = await service.GetReviewQueueAsync();
                return Results.Ok(ApiResponse<IReadOnlyList<ReviewQueueEntryDto>>.Ok(queue));
            });

        // from and to bind from the query string as nullable DateTime values and map onto FromTime
        // and ToTime; any filter left out stays null.
        group.MapGet("/loft/healing/audit", async (
                string? ruleId,
                string? interfaceId,
                string? actor,
                DateTime? from,
                DateTime? to,
                [FromServices] IHealingRuleService service) =>
            {
                var query = new HealingAuditQuery
                {
                    RuleId = ruleId,
                    InterfaceId = interfaceId,
                    Actor = actor,
                    FromTime = from,
                    ToTime = to,
                };

                var audit = await service.GetAuditTrailAsync(query);
                return Results.Ok(ApiResponse<IReadOnlyList<HealingAuditRecordDto>>.Ok(audit));
            });

        group.MapGet("/loft/healing/circuit-breakers", async ([FromServices] IHealingRuleService service) =>
            {
                var status = await service.GetCircuitBreakersAsync();
                return Results.Ok(ApiResponse<IReadOnlyList<CircuitBreakerStatusDto>>.Ok(status));
            });

        group.MapPost("/loft/healing/circuit-breakers/{interfaceId}/reset", async (
                string interfaceId,
                [FromServices] IHealingRuleService service) =>
            {
                var result = await service.ResetCircuitBreakerAsync(interfaceId);
                // A failed reset returns 400 with RESET_FAILED. On success the body carries the
                // breaker status that the service returns.
                if (result.IsFailure)
                    return Results.BadRequest(ApiResponse<CircuitBreakerStatusDto>.Fail("RESET_FAILED", result.Error.ToString()));

                return Results.Ok(ApiResponse<CircuitBreakerStatusDto>.Ok(result.Value));
            });

        return group;
    }
}
