/*
 * Handles POST /validate by checking a message either against a named vendor profile or against
 * the base standard. Each successful validation records one "message_validated" usage event,
 * whether it passes or fails. The ValidationResult is returned inside ApiResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Domain.Validation;
using System.Text.Json;

namespace Belrorex.Bridge.Endpoints;

public static class ValidateEndpoints
{
    public static RouteGroupBuilder MapValidateEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/validate", async (
            ValidateRequest request,
            [FromServices] IMessageValidationService validationService,
            [FromServices] IVendorProfileService vendorProfileService,
            [FromServices] IUsageMeteringService metering) =>
        {
            // Only "compatibility", in any letter case, selects Compatibility; null, empty or any
            // other text gives Conformance. Only the base-standard path below uses this mode.
            var mode = request.Mode?.ToLowerInvariant() switch
            {
                "compatibility" => ValidationMode.Compatibility,
                _ => ValidationMode.Conformance
            };

            // If a vendor profile is specified, validate against it instead of the base standard
            if (!string.IsNullOrEmpty(request.VendorProfile))
            {
                // The text is split at the first dot only: "a.b" gives vendor "a" and interface
                // "b", "a.b.c" gives "a" and "b.c", and "a" alone gives a null interface.
                var parts = request.VendorProfile.Split('.', 2);
                var vendor = parts[0];
                var iface  = parts.Length > 1 ? parts[1] : null;
                var profile = vendorProfileService.GetProfile(vendor, iface);

                // An unknown profile returns 400 before any metering, so nothing is counted.
                if (profile is null)
                    return Results.BadRequest(ApiResponse<ValidationResult>.Fail(
                        "PROFILE_NOT_FOUND",
                        $"No vendor profile found for '{request.VendorProfile}'. " +
                        "List available profiles via the belrorex://vendors resource, " +
                        "or omit vendorProfile to validate against the base spec."));

                var profileResult = vendorProfileService.ValidateAgainstProfile(
                    request.MessageContent, profile);

                // The metering record carries the outcome plus the profile name as given in the
                // request.
                await metering.RecordEventAsync("message_validated", 1,
                    JsonSerializer.Serialize(new { outcome = profileResult.IsValid ? "pass" : "fail", profile = request.VendorProfile }));

                return Results.Ok(ApiResponse<ValidationResult>.Ok(profileResult));
            }

            // The request's Standard is passed through unchanged, and the third argument is always
            // null on this route.
            var result = await validationService.ValidateAsync(
                request.MessageContent, request.Standard, null, mode);

            if (result.IsSuccess)
            {
                var outcome = result.Value!.IsValid ? "pass" : "fail";
                await metering.RecordEventAsync("message_validated", 1,
                    JsonSerializer.Serialize(new { outcome }));
                return Results.Ok(ApiResponse<ValidationResult>.Ok(result.Value!));
            }

            // A service failure keeps the service's own error code and message, and no metering
            // event is recorded for it.
            return Results.BadRequest(
                ApiResponse<ValidationResult>.Fail(result.Error.Code, result.Error.Message));

        }).Produces<ApiResponse<ValidationResult>>();

        return group;
    }
}
