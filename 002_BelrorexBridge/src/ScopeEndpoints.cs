/*
 * Lets the signed-in user read their scope profile and store a default facility and last-used
 * product through IScopeService. Each handler first answers 401 when TenantContext has no user id,
 * then validates the body, then calls the service. A false result from a setter becomes a 400
 * UPDATE_FAILED. Successful replies are wrapped in ApiResponse and echo the value from the
 * request.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.Scope;

public static class ScopeEndpoints
{
    public static RouteGroupBuilder MapScopeEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/scope/me", async (
            [FromServices] IScopeService scope,
            [FromServices] TenantContext tenant,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(tenant.UserId))
                return Results.Unauthorized();

            var me = await scope.GetMeAsync(tenant.UserId, tenant.Email, ct);
            return Results.Ok(ApiResponse<ScopeMeResponse>.Ok(me));
        });

        group.MapPost("/scope/default-facility", async (
            [FromBody] SetDefaultFacilityRequest request,
            [FromServices] IScopeService scope,
            [FromServices] TenantContext tenant,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(tenant.UserId))
                return Results.Unauthorized();

            // Only presence is checked here; any non-blank facility id is passed on to the
            // service.
            if (string.IsNullOrWhiteSpace(request.FacilityId))
                return Results.BadRequest(ApiResponse<object>.Fail("INVALID_REQUEST", "facilityId is required."));

            var ok = await scope.SetDefaultFacilityAsync(tenant.UserId, request.FacilityId, ct);
            if (!ok)
                return Results.BadRequest(ApiResponse<object>.Fail("UPDATE_FAILED", "Could not persist default facility."));

            // The response echoes the requested id rather than reading the stored value back.
            return Results.Ok(ApiResponse<SetDefaultFacilityResponse>.Ok(new SetDefaultFacilityResponse
            {
                DefaultFacilityId = request.FacilityId
            }));
        });

        group.MapPost("/scope/last-product", async (
            [FromBody] SetLastProductRequest request,
            [FromServices] IScopeService scope,
            [FromServices] TenantContext tenant,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(tenant.UserId))
                return Results.Unauthorized();

            // Matching is exact and case-sensitive, so values such as "Post" or " post" are
            // rejected with INVALID_REQUEST.
            var valid = !string.IsNullOrWhiteSpace(request.Product) && request.Product is "post" or "flock" or "loft";
            if (!valid)
                return Results.BadRequest(ApiResponse<object>.Fail("INVALID_REQUEST", "product must be one of: post, flock, loft."));

            var ok = await scope.SetLastProductAsync(tenant.UserId, request.Product, ct);
            if (!ok)
                return Results.BadRequest(ApiResponse<object>.Fail("UPDATE_FAILED", "Could not persist last product."));

            return Results.Ok(ApiResponse<SetLastProductResponse>.Ok(new SetLastProductResponse
            {
                LastProduct = request.Product
            }));
        });

        return group;
    }
}

/// <summary>
/// FacilityId defaults to an empty string, so a body without the property fails the blank check
/// with INVALID_REQUEST.
/// </summary>
public record SetDefaultFacilityRequest
{
    public string FacilityId { get; init; } = string.Empty;
}
