/*
 * Adds a POST route for AI triage narration. It rejects a request with no usable fix text, hands
 * the fields to the narration service, records a usage event only when narration succeeds, and
 * wraps both failure and success in ApiResponse envelopes.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Bridge.Api;

public static class AiNarrationEndpoints
{
    public static RouteGroupBuilder MapAiNarrationEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost(
            "/ai/triage/narrate",
            async Task<IResult> (
                NarrateRequest request,
                [FromServices] ITriageNarrationService narrationService,
                [FromServices] IUsageMeteringService metering) =>
            {
                // Empty or whitespace-only fix text returns 400 before any service call or
                // metering happens.
                if (string.IsNullOrWhiteSpace(request.ProceduralFix))
                    return Results.BadRequest(
                        ApiResponse<NarrateResponse>.Fail("INVALID_REQUEST", "proceduralFix is required."));

                // Null finding, what and why texts become empty strings, while Location, Standard
                // and MessageType pass through and may stay null.
                var result = await narrationService.NarrateAsync(
                    new TriageNarrationRequest
                    {
                        FindingMessage = request.FindingMessage ?? string.Empty,
                        ProceduralWhat = request.ProceduralWhat ?? string.Empty,
                        ProceduralWhy = request.ProceduralWhy ?? string.Empty,
                        ProceduralFix = request.ProceduralFix,
                        Location = request.Location,
                        Standard = request.Standard,
                        MessageType = request.MessageType
                    });

                // A failed narration returns 400 with the service's error message, and the return
                // comes before metering, so nothing is recorded.
                if (result.IsFailure)
                    return Results.BadRequest(
                        ApiResponse<NarrateResponse>.Fail("NARRATION_UNAVAILABLE", result.Error.Message));

                // Each successful call records a quantity of 1 under "ai_tokens_used" with
                // metadata {"action":"ai_triage_narrate"}; the service's TokensUsed count is sent
                // to the caller but not metered here.
                await metering.RecordEventAsync(
                    "ai_tokens_used",
                    1,
                    System.Text.Json.JsonSerializer.Serialize(new { action = "ai_triage_narrate" }));

                return Results.Ok(
                    ApiResponse<NarrateResponse>.Ok(
                        new NarrateResponse
                        {
                            NarratedFix = result.Value!.NarratedFix,
                            ProviderId = result.Value.ProviderId,
                            TokensUsed = result.Value.TokensUsed
                        }));
            });

        // Returns the same group so further mappings can be chained onto it.
        return group;
    }
}

public record NarrateRequest
{
    public string? FindingMessage { get; init; }
    public string? ProceduralWhat { get; init; }
    public string? ProceduralWhy { get; init; }
    public required string ProceduralFix { get; init; }
    public string? Location { get; init; }
    public string? Standard { get; init; }
    public string? MessageType { get; init; }
}

public record NarrateResponse
{
    public required string NarratedFix { get; init; }
    public string? ProviderId { get; init; }
    public int TokensUsed { get; init; }
}
