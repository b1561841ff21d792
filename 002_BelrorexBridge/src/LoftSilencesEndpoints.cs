/*
 * Provides the HTTP endpoints to list, create and delete silence windows, and each handler gets
 * ISilenceWindowService from dependency injection. Service records are mapped field by field into
 * SilenceWindowResponse and wrapped in the ApiResponse envelope. Create checks the request before
 * calling the service, so the service only sees a non-blank name and an end that falls after the
 * start.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Services;

// Registers /loft/silences REST endpoints on the Bridge API.
public static class LoftSilencesEndpoints
{
    /// <summary>
    /// Adds all three routes to the given group and returns that same group, so registration calls
    /// can be chained.
    /// </summary>
    public static RouteGroupBuilder MapLoftSilencesEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/silences", async ([FromServices] ISilenceWindowService silenceService) =>
        {
            var windows = await silenceService.ListAsync();
            // The windows are turned into a list before being wrapped, so every record is mapped
            // at this point and not later during serialization.
            var responses = windows.Select(w => new SilenceWindowResponse
            {
                Name = w.Name,
                StartUtc = w.StartUtc,
                EndUtc = w.EndUtc,
                Reason = w.Reason,
                AffectedRules = w.AffectedRules.ToList(),
                IsActive = w.IsActive,
                CreatedAt = w.CreatedAt
            }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<SilenceWindowResponse>>.Ok(responses));
        });

        group.MapPost("/loft/silences", async (
            CreateSilenceApiRequest request,
            [FromServices] ISilenceWindowService silenceService) =>
        {
            // A name that is null, empty or only whitespace gets a 400 with code VALIDATION_ERROR,
            // and the service is never called.
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.BadRequest(ApiResponse<SilenceWindowResponse>.Fail("VALIDATION_ERROR", "Name is required."));
            }

            // An equal start and end also fails here. For example, 10:00 to 10:00 is a zero-length
            // window and returns 400.
            if (request.EndUtc <= request.StartUtc)
            {
                return Results.BadRequest(ApiResponse<SilenceWindowResponse>.Fail("VALIDATION_ERROR", "EndUtc must be after StartUtc."));
            }

            // When the body leaves AffectedRules out or sets it to null, an empty list is passed
            // on, so the service never receives null rules.
            var createRequest = new CreateSilenceRequest
            {
                Name = request.Name,
                StartUtc = request.StartUtc,
                EndUtc = request.EndUtc,
                Reason = request.Reason,
                AffectedRules = request.AffectedRules ?? new List<string>()
            };

            var created = await silenceService.CreateAsync(createRequest);
            var response = new SilenceWindowResponse
            {
                Name = created.Name,
                StartUtc = created.StartUtc,
                EndUtc = created.EndUtc,
                Reason = created.Reason,
                AffectedRules = created.AffectedRules.ToList(),
                IsActive = created.IsActive,
                CreatedAt = created.CreatedAt
            };

            // Returns 201, and the Location path is built from the name the service returned, not
            // the name in the request.
            return Results.Created(
                $"/api/loft/silences/{created.Name}",
                ApiResponse<SilenceWindowResponse>.Ok(response));
        });

        group.MapDelete("/loft/silences/{name}", async (
            string name,
            [FromServices] ISilenceWindowService silenceService) =>
        {
            // A false result from the service means no window had that name, which gives a 404. A
            // successful delete returns 204 with no body.
            var deleted = await silenceService.DeleteAsync(name);
            if (!deleted)
            {
                return Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Silence window '{name}' not found."));
            }

            return Results.NoContent();
        });

        return group;
    }
}
