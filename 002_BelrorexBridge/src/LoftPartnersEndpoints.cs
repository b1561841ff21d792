/*
 * Exposes HTTP endpoints to list, read, create and delete trading partners and to read one
 * partner's message metrics, each handler resolving ITradingPartnerService from dependency
 * injection per request. Handlers turn service results into PartnerResponse or
 * PartnerMetricsResponse objects and wrap them in the ApiResponse envelope, while failures carry
 * an error code and message through ApiResponse.Fail. Routes are added to the caller's route
 * group, so any prefix or filters on that group apply to all of them. The handlers share no state,
 * and MapPartnerResponse is the common conversion for single-partner results.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Services;

namespace Belrorex.Bridge;

/// <summary>
/// Minimal API endpoint group for Loft trading partner operations.
/// </summary>
public static class LoftPartnersEndpoints
{
    /// <summary>
    /// Maps Loft Partners API endpoints onto the given route group.
    /// </summary>
    public static RouteGroupBuilder MapLoftPartnersEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/partners", async ([FromServices] ITradingPartnerService partnerService) =>
        {
            var partners = await partnerService.ListAsync();

            // Builds the same field set as MapPartnerResponse for each summary; ToList runs the
            // projection at once so the envelope holds a finished list, and an empty service
            // result still returns 200 with an empty list.
            var responses = partners.Select(p => new PartnerResponse
            {
                Id = p.Id,
                Name = p.Name,
                SendingApplication = p.SendingApplication,
                SendingFacility = p.SendingFacility,
                ReceivingApplication = p.ReceivingApplication,
                ReceivingFacility = p.ReceivingFacility,
                ContactEmail = p.ContactEmail,
                HealthStatus = p.HealthStatus,
                ErrorRate = p.ErrorRate,
                TotalMessages = p.TotalMessages,
                LastMessageAt = p.LastMessageAt,
                AutoDetected = p.AutoDetected,
                CreatedAt = p.CreatedAt
            }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<PartnerResponse>>.Ok(responses));
        });

        group.MapGet("/loft/partners/{id}", async (string id, [FromServices] ITradingPartnerService partnerService) =>
        {
            var partner = await partnerService.GetAsync(id);
            // An unknown id becomes a 404 whose body is still an ApiResponse envelope carrying the
            // NOT_FOUND code, not a bare status.
            if (partner is null)
                return Results.NotFound(ApiResponse<PartnerResponse>.Fail("NOT_FOUND", $"Partner '{id}' not found."));

            return Results.Ok(ApiResponse<PartnerResponse>.Ok(MapPartnerResponse(partner)));
        });

        group.MapPost("/loft/partners", async (
            CreatePartnerApiRequest request,
            [FromServices] ITradingPartnerService partnerService) =>
        {
            // Only Name is checked, and whitespace-only counts as missing; the other fields pass
            // to the service as sent, including nulls.
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(ApiResponse<PartnerResponse>.Fail("VALIDATION_ERROR", "Name is required."));

            var result = await partnerService.CreateAsync(new CreatePartnerRequest
            {
                Name = request.Name,
                SendingApplication = request.SendingApplication,
                SendingFacility = request.SendingFacility,
                ReceivingApplication = request.ReceivingApplication,
                ReceivingFacility = request.ReceivingFacility,
                ContactEmail = request.ContactEmail,
                ContactPhone = request.ContactPhone
            });

            // The Location header is a fixed "/api/loft/partners/" string plus the new Id, not
            // derived from the route group, so it must be kept in step with the group's prefix.
            return Results.Created($"/api/loft/partners/{result.Id}", ApiResponse<PartnerResponse>.Ok(MapPartnerResponse(result)));
        });

        group.MapDelete("/loft/partners/{id}", async (string id, [FromServices] ITradingPartnerService partnerService) =>
        {
            var deleted = await partnerService.DeleteAsync(id);
            // A false result from DeleteAsync is treated as not found; success returns 204 with no
            // body.
            if (!deleted)
                return Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Partner '{id}' not found."));

            return Results.NoContent();
        });

        group.MapGet("/loft/partners/{id}/metrics", async (
            string id,
            int? sinceHours,
            [FromServices] ITradingPartnerService partnerService) =>
        {
            // Existence is checked first so an unknown id gets a 404 instead of a metrics query
            // for a partner that does not exist.
            var partner = await partnerService.GetAsync(id);
            if (partner is null)
                return Results.NotFound(ApiResponse<PartnerMetricsResponse>.Fail("NOT_FOUND", $"Partner '{id}' not found."));

            // A missing, zero or negative sinceHours falls back to 24 hours; for example
            // sinceHours=6 gives a 6-hour window, while sinceHours=0 or no value gives 24.
            var span = TimeSpan.FromHours(sinceHours is > 0 ? sinceHours.Value : 24);
            var metrics = await partnerService.GetMetricsAsync(id, span);

            // The hour label keeps only date and hour, so a bucket at 14:37 is shown as "...
            // 14:00"; Successes is derived, e.g. 10 messages with 3 errors gives 7.
            var response = new PartnerMetricsResponse
            {
                TotalMessages = metrics.TotalMessages,
                TotalErrors = metrics.TotalErrors,
                TotalSuccesses = metrics.TotalSuccesses,
                ErrorRate = metrics.ErrorRate,
                LastMessageAt = metrics.LastMessageAt,
                HourlyBreakdown = metrics.HourlyBreakdown.Select(h => new HourlyBucketResponse
                {
                    Hour = h.Hour.ToString("yyyy-MM-dd HH:00"),
                    MessagesProcessed = h.Messages,
                    Errors = h.Errors,
                    Successes = h.Messages - h.Errors
                }).ToList()
            };

            return Results.Ok(ApiResponse<PartnerMetricsResponse>.Ok(response));
        });

        // Returning the group lets callers chain further mappings.
        return group;
    }

    /// <summary>
    /// Shared by the single-partner and create handlers so both return the same shape.
    /// </summary>
    private static PartnerResponse MapPartnerResponse(TradingPartnerSummary p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        SendingApplication = p.SendingApplication,
        SendingFacility = p.SendingFacility,
        ReceivingApplication = p.ReceivingApplication,
        ReceivingFacility = p.ReceivingFacility,
        ContactEmail = p.ContactEmail,
        HealthStatus = p.HealthStatus,
        ErrorRate = p.ErrorRate,
        TotalMessages = p.TotalMessages,
        LastMessageAt = p.LastMessageAt,
        AutoDetected = p.AutoDetected,
        CreatedAt = p.CreatedAt
    };
}
