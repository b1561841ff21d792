/*
 * Exposes three HTTP routes for moving a conform plan between apps. One POST deposits a validated
 * handoff into the handoff store, and the GET returns what the store lists as pending. The import
 * POST runs in a fixed order: load the target project, claim the handoff, run the importer, then
 * save the project. If the importer or the save fails, the claim is released. Every store or
 * importer failure goes through Fail, which turns its error code into an HTTP status.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Bridge;

/// <summary>
/// The handoff boundary: one app deposits its conform plan, another imports
/// it into a target project.
/// </summary>
public static class ConformHandoffEndpoints
{
    /// <summary>Add the conform-handoff routes under the conform group.</summary>
    public static RouteGroupBuilder MapConformHandoffEndpoints(this RouteGroupBuilder group)
    {
        // Deposit route. A blank or whitespace-only source app, or an empty endpoint list, is
        // rejected with 400 before the store is touched. Omissions are passed through unchecked.
        group.MapPost("/conform/handoff",
            async (DepositConformHandoffRequest request,
                [Microsoft.AspNetCore.Mvc.FromServices] IConformHandoffStore store,
                CancellationToken cancellationToken) =>
            {
                if (string.IsNullOrWhiteSpace(request.SourceApp))
                {
                    return Results.BadRequest(ApiResponse<ConformHandoff>.Fail(
                        "CONFORM_HANDOFF_INVALID", "A handoff needs a source app."));
                }

                if (request.Endpoints.Count == 0)
                {
                    return Results.BadRequest(ApiResponse<ConformHandoff>.Fail(
                        "CONFORM_HANDOFF_INVALID", "A handoff with no endpoints has nothing to migrate."));
                }

                // Server-owned identity: the source app names itself, never
                // the handoff it deposits.
                var handoff = new ConformHandoff
                {
                    HandoffId = Guid.NewGuid().ToString("n"),
                    SourceApp = request.SourceApp.Trim(),
                    CreatedAtUtc = DateTimeOffset.UtcNow,
                    Endpoints = request.Endpoints,
                    Omissions = request.Omissions
                };

                // On success the body carries the handoff the store returns, not the local object.
                // Any store error code is mapped to a status by Fail.
                var result = await store.DepositAsync(handoff, cancellationToken);
                return result.IsFailure
                    ? Fail<ConformHandoff>(result.Error.Code, result.Error.Message)
                    : Results.Ok(ApiResponse<ConformHandoff>.Ok(result.Value));
            });

        // The list route takes no input. It wraps the store's pending list in the same ApiResponse
        // envelope as the other routes.
        group.MapGet("/conform/handoff",
            async ([Microsoft.AspNetCore.Mvc.FromServices] IConformHandoffStore store,
                CancellationToken cancellationToken) =>
            {
                var result = await store.ListPendingAsync(cancellationToken);

                return result.IsFailure
                    ? Fail<IReadOnlyList<ConformHandoff>>(result.Error.Code, result.Error.Message)
                    : Results.Ok(ApiResponse<IReadOnlyList<ConformHandoff>>.Ok(result.Value));
            });

        // The handoff id comes from the route path and the target project id from the request
        // body. A missing project id is rejected with 400 before any store call.
        group.MapPost("/conform/handoff/{handoffId}/import",
            async (string handoffId, ImportConformHandoffRequest request,
                [Microsoft.AspNetCore.Mvc.FromServices] IConformHandoffStore handoffStore,
                [Microsoft.AspNetCore.Mvc.FromServices] IConformProjectStore projectStore,
                [Microsoft.AspNetCore.Mvc.FromServices] IConformHandoffImporter importer,
                CancellationToken cancellationToken) =>
            {
                if (string.IsNullOrWhiteSpace(request.ProjectId))
                {
                    return Results.BadRequest(ApiResponse<ConformHandoffImportResponse>.Fail(
                        "CONFORM_HANDOFF_INVALID", "An import needs a target project id."));
                }

                // The target project is loaded before the handoff is claimed,
                // so a failure there leaves the target project untouched.
                var project = await projectStore.LoadAsync(request.ProjectId, cancellationToken);

                if (project.IsFailure)
                {
                    return Fail<ConformHandoffImportResponse>(project.Error.Code, project.Error.Message);
                }

                // Claiming happens only after the project has loaded, so a bad project id never
                // leaves a handoff claimed. A claim error such as CONFORM_HANDOFF_ALREADY_CLAIMED
                // becomes 409 in Fail.
                var claimed = await handoffStore.ClaimAsync(handoffId, cancellationToken);

                if (claimed.IsFailure)
                {
                    return Fail<ConformHandoffImportResponse>(claimed.Error.Code, claimed.Error.Message);
                }

                // The importer is synchronous and gets the current UTC time. It returns the
                // updated project together with added endpoint ids, skipped base URLs, runs not
                // imported and the source omissions.
                var imported = importer.Import(project.Value, claimed.Value, DateTimeOffset.UtcNow);

                if (imported.IsFailure)
                {
                    // The claim is released before returning the importer's error. The release
                    // result is not checked, so the caller always sees the import error.
                    await handoffStore.ReleaseAsync(handoffId, cancellationToken);
                    return Fail<ConformHandoffImportResponse>(imported.Error.Code, imported.Error.Message);
                }

                var saved = await projectStore.SaveAsync(imported.Value.Project, cancellationToken);

                if (saved.IsFailure)
                {
                    // A failed save also releases the claim, so a handoff is left claimed only
                    // after the project has been saved.
                    await handoffStore.ReleaseAsync(handoffId, cancellationToken);
                    return Fail<ConformHandoffImportResponse>(saved.Error.Code, saved.Error.Message);
                }

                // The response copies the importer's project and report lists field by field into
                // the public response type.
                return Results.Ok(ApiResponse<ConformHandoffImportResponse>.Ok(
                    new ConformHandoffImportResponse
                    {
                        Project = imported.Value.Project,
                        AddedEndpointIds = imported.Value.AddedEndpointIds,
                        SkippedBaseUrls = imported.Value.SkippedBaseUrls,
                        RunsNotImported = imported.Value.RunsNotImported,
                        SourceOmissions = imported.Value.SourceOmissions
                    }));
            });

        return group;
    }

    /// <summary>
    /// Fail maps error codes to statuses. For example, CONFORM_PROJECT_SCHEMA_TOO_NEW gives 409,
    /// CONFORM_PROJECT_MIGRATION_FAILED gives 422, and any unlisted code gives 500.
    /// CONFORM_HANDOFF_INVALID gives 422 here, while the handlers' own checks send that same code
    /// as 400.
    /// </summary>
    private static IResult Fail<T>(string code, string message)
    {
        var response = ApiResponse<T>.Fail(code, message);

        return code switch
        {
            "CONFORM_HANDOFF_NOT_FOUND" or "CONFORM_PROJECT_NOT_FOUND" => Results.NotFound(response),
            "CONFORM_HANDOFF_ALREADY_CLAIMED"
                or "CONFORM_PROJECT_SCHEMA_TOO_NEW" => Results.Conflict(response),
            "CONFORM_PROJECT_SCHEMA_MISSING" or "CONFORM_HANDOFF_CORRUPT"
                or "CONFORM_HANDOFF_INVALID" or "CONFORM_PROJECT_CORRUPT"
                or "CONFORM_PROJECT_INVALID" or "CONFORM_HANDOFF_SCHEMA_UNSUPPORTED"
                or "CONFORM_PROJECT_SCHEMA_UNSUPPORTED"
                or "CONFORM_PROJECT_MIGRATION_FAILED" => Results.UnprocessableEntity(response),
            _ => Results.Json(response, statusCode: StatusCodes.Status500InternalServerError)
        };
    }
}
