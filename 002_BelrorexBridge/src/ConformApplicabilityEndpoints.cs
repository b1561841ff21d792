/*
 * Maps two read-only GET routes for CMS-0057-F applicability onto the given group. One route
 * compiles the matrix for a requested or default version. The other lists the versions the
 * provider carries. Errors from both the empty-build check and a failed matrix lookup pass through
 * Fail, which keeps the ApiResponse envelope and picks the status code.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Codes;

namespace Belrorex.Bridge;

/// <summary>
/// The running build's applicability answer for a dataset version, compiled
/// from the shipped matrix, plus the list of versions this build carries.
/// Read-only; no side effects.
/// </summary>
public static class ConformApplicabilityEndpoints
{
    public static RouteGroupBuilder MapConformApplicabilityEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/conform/applicability", (
            [FromQuery] string? version,
            [FromServices] ICmsApplicabilityMatrixProvider provider,
            [FromServices] ICmsApplicabilityMatrixCompiler compiler) =>
        {
            var available = provider.AvailableVersions;
            // This check must come first because available[^1] below would throw on an empty list.
            if (available.Count == 0)
                return Fail("CONFORM_CMS_APPLICABILITY_UNKNOWN_VERSION", "This build carries no CMS-0057-F applicability matrix.");

            // Without a version query the last entry of AvailableVersions is used; a given version
            // is trimmed first, so " 1.0 " looks up "1.0".
            var resolved = string.IsNullOrWhiteSpace(version) ? available[^1] : version.Trim();
            var matrix = provider.GetMatrix(resolved);
            // A failed lookup passes the provider's own error code and message through to Fail.
            if (matrix.IsFailure)
                return Fail(matrix.Error.Code, matrix.Error.Message);

            return Results.Ok(ApiResponse<CmsApplicabilityCompilationResult>.Ok(compiler.Compile(matrix.Value)));
        });

        // Lists the provider's AvailableVersions as they are, with 200, even when the list is
        // empty.
        group.MapGet("/conform/applicability/versions", (
            [FromServices] ICmsApplicabilityMatrixProvider provider) =>
            Results.Ok(ApiResponse<IReadOnlyList<string>>.Ok(provider.AvailableVersions)));

        return group;
    }

    private static IResult Fail(string code, string message)
    {
        var body = ApiResponse<CmsApplicabilityCompilationResult>.Fail(code, message);
        // Only the unknown-version code maps to 404; every other code, including any other error
        // the provider returns, is sent as a 500 JSON body.
        return code == "CONFORM_CMS_APPLICABILITY_UNKNOWN_VERSION"
            ? Results.NotFound(body)
            : Results.Json(body, statusCode: 500);
    }
}
