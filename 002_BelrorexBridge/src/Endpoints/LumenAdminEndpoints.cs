/*
 * Maps the Lumen admin HTTP routes onto a route group, each delegating to LumenPolicySyncService
 * or LumenCredentialStatusService. Every service call returns a Result, which is wrapped in the
 * ApiResponse envelope. Success becomes a 200 through ApiResponse.Ok, and failures go through
 * ErrorResponse, which picks the HTTP status from the error code. Only the organizations and
 * enrollment-start routes read a bearer token from the Authorization header and pass it to the
 * service.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.LumenAdmin;
using Belrorex.Core;

namespace Belrorex.Bridge.Endpoints;

public static class LumenAdminEndpoints
{
    public static RouteGroupBuilder MapLumenAdminEndpoints(this RouteGroupBuilder group)
    {
        // Reports the current admin status from the sync service, with no caller token involved.
        group.MapGet("/ai/admin/status", async (
                [FromServices] LumenPolicySyncService sync,
                CancellationToken cancellationToken) =>
            ToResponse(await sync.GetStatusAsync(cancellationToken)))
            .Produces<ApiResponse<LumenAdminStatus>>();

        group.MapGet("/ai/admin/organizations", async (
                HttpRequest request,
                [FromServices] LumenPolicySyncService sync,
                CancellationToken cancellationToken) =>
            {
                // The "Bearer " prefix is matched case-insensitively and the rest is trimmed, so
                // "bearer abc " yields "abc". A missing header or any other scheme gives an empty
                // string, which is still passed on and left to the service to judge.
                var authorization = request.Headers.Authorization.ToString();
                var accessToken = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization["Bearer ".Length..].Trim()
                    : string.Empty;
                var organizations = await sync.ListOrganizationsAsync(accessToken, cancellationToken);
                return organizations.IsSuccess
                    ? Results.Ok(ApiResponse<IReadOnlyList<LumenOrganizationSummary>>.Ok(organizations.Value))
                    : ErrorResponse<IReadOnlyList<LumenOrganizationSummary>>(organizations.Error);
            })
            .Produces<ApiResponse<IReadOnlyList<LumenOrganizationSummary>>>();

        group.MapGet("/ai/admin/credentials", async (
                [FromServices] LumenCredentialStatusService credentials,
                CancellationToken cancellationToken) =>
            {
                var result = await credentials.ListAsync(cancellationToken);
                return result.IsSuccess
                    ? Results.Ok(ApiResponse<IReadOnlyList<LumenCredentialReferenceStatus>>.Ok(result.Value))
                    : ErrorResponse<IReadOnlyList<LumenCredentialReferenceStatus>>(result.Error);
            })
            .Produces<ApiResponse<IReadOnlyList<LumenCredentialReferenceStatus>>>();

        // TenantId and DisplayName come from the JSON body, while the access token comes only from
        // the header. Both are combined into one LumenEnrollmentRequest.
        group.MapPost("/ai/admin/enrollment/start", async (
                HttpRequest request,
                LumenEnrollmentStartRequest enrollment,
                [FromServices] LumenPolicySyncService sync,
                CancellationToken cancellationToken) =>
            {
                // This repeats the token parsing of the organizations route, so any change to the
                // accepted format has to be made in both places.
                var authorization = request.Headers.Authorization.ToString();
                var accessToken = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization["Bearer ".Length..].Trim()
                    : string.Empty;
                return ToResponse(await sync.EnrollAsync(new LumenEnrollmentRequest
                {
                    TenantId = enrollment.TenantId,
                    DisplayName = enrollment.DisplayName,
                    AccessToken = accessToken
                }, cancellationToken));
            })
            .Produces<ApiResponse<LumenAdminStatus>>();

        // Runs a policy sync and answers with the resulting admin status through the shared
        // ToResponse.
        group.MapPost("/ai/admin/sync", async (
                [FromServices] LumenPolicySyncService sync,
                CancellationToken cancellationToken) =>
            ToResponse(await sync.SyncAsync(cancellationToken)))
            .Produces<ApiResponse<LumenAdminStatus>>();

        group.MapDelete("/ai/admin/enrollment", async (
                [FromServices] LumenPolicySyncService sync,
                CancellationToken cancellationToken) =>
            {
                // Only success or failure of DisconnectAsync is used. The success body, with
                // Removed set to true and a fixed message, is built here and not returned by the
                // service.
                var result = await sync.DisconnectAsync(cancellationToken);
                return result.IsSuccess
                    ? Results.Ok(ApiResponse<LocalEnrollmentRemoval>.Ok(new LocalEnrollmentRemoval
                    {
                        Removed = true,
                        Message = "Local organization enrollment and cached managed policy were removed."
                    }))
                    : ErrorResponse<LocalEnrollmentRemoval>(result.Error);
            })
            .Produces<ApiResponse<LocalEnrollmentRemoval>>();

        return group;
    }

    /// <summary>
    /// Shared by every route whose service returns a Result of LumenAdminStatus.
    /// </summary>
    private static IResult ToResponse(Result<LumenAdminStatus> result)
    {
        if (!result.IsSuccess)
        {
            return ErrorResponse<LumenAdminStatus>(result.Error);
        }

        return Results.Ok(ApiResponse<LumenAdminStatus>.Ok(result.Value));
    }

    private static IResult ErrorResponse<T>(Error error)
    {
        // Codes are compared exactly and case-sensitively. For example, "DEVICE_REVOKED" gives
        // 403, while any code not listed, including an unknown one, falls back to 400.
        var status = error.Code switch
        {
            "CUSTODY_MODE_DISABLED" or "CONTROL_PLANE_UNAVAILABLE" => 503,
            "DEVICE_REVOKED" or "DEVICE_SUSPENDED" or "DEVICE_PENDING_APPROVAL" => 403,
            "DEVICE_ALREADY_ENROLLED" or "POLICY_ROLLBACK_REFUSED" => 409,
            _ => 400
        };
        // Results.Json lets the failure keep the ApiResponse envelope while carrying the chosen
        // status. The Produces declarations on the routes describe only the success shape.
        return Results.Json(ApiResponse<T>.Fail(error.Code, error.Message), statusCode: status);
    }
}
