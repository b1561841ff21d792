/*
 * Registers HTTP handlers on a route group that list, create, read, replace and delete conformance
 * projects through IConformProjectStore, and that commit a pack chosen by IConformPackSelector,
 * append and close run records, mark leftover Running runs as Interrupted, and export a project
 * through IConformProjectExporter. Every handler that changes data loads the whole project, builds
 * a changed copy with a record `with` expression, saves that whole copy, and returns the value it
 * built rather than re-reading it. Store errors pass through Fail, which picks the HTTP status
 * from the error code. Timestamps come from DateTimeOffset.UtcNow when the handler runs.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Bridge;

/// <summary>
/// The persistent conformance-project tool surface on the governed call path
/// (contract: <c>docs/api/conformance-project.md</c>): project CRUD, pack
/// commitment, run open/close, reconciliation, and export.
///
/// Responses carry an ApiResponse envelope; failures carry
/// <c>code</c> + <c>message</c>, and the HTTP status follows the error code.
/// </summary>
public static class ConformProjectEndpoints
{
    /// <summary>
    /// Extension method on the caller's group, so every route below is relative to that group's
    /// prefix. Services marked [FromServices] are resolved for each request, and request records
    /// are bound from the JSON body.
    /// </summary>
    public static RouteGroupBuilder MapConformProjectEndpoints(this RouteGroupBuilder group)
    {
        // A listing of every project file; unreadable or corrupt files are
        // skipped so one bad file cannot hide the rest.
        group.MapGet("/conform/projects", async (
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            // If the listing itself fails, the whole request fails with the status Fail picks.
            // This differs from the failures of single projects handled below.
            var listed = await store.ListAsync(cancellationToken);
            if (listed.IsFailure)
            {
                return Fail<IReadOnlyList<ConformProjectSummaryDto>>(listed.Error.Code, listed.Error.Message);
            }

            var summaries = new List<ConformProjectSummaryDto>();
            foreach (var id in listed.Value)
            {
                // Each id is loaded separately, and a failed load is dropped without a trace. For
                // example, three ids with one corrupt file give two summaries and still a 200
                // response.
                var loaded = await store.LoadAsync(id, cancellationToken);
                if (loaded.IsSuccess)
                {
                    summaries.Add(ToSummary(loaded.Value));
                }
            }

            return Results.Ok(ApiResponse<IReadOnlyList<ConformProjectSummaryDto>>.Ok(summaries));
        });

        // A named container shell — Create Project mints the container;
        // endpoints are added afterwards.
        group.MapPost("/conform/projects", async (
            CreateConformProjectRequest request,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            // Null, empty and whitespace-only names get a 400 built here. Going through Fail would
            // give CONFORM_PROJECT_INVALID a 422 instead.
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.BadRequest(ApiResponse<ConformProject>.Fail(
                    "CONFORM_PROJECT_INVALID",
                    "A project name is required."));
            }

            // The id is a GUID in "n" format: 32 hex digits with no hyphens. The name is trimmed,
            // so "  Alpha " is stored as "Alpha", and the same instant is given to Create.
            var now = DateTimeOffset.UtcNow;
            var project = ConformProject.Create(
                Guid.NewGuid().ToString("n"),
                request.Name.Trim(),
                now);

            // On success the response carries the project built in memory, not a copy read back
            // from the store.
            var saved = await store.SaveAsync(project, cancellationToken);
            return saved.IsFailure
                ? Fail<ConformProject>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformProject>.Ok(project));
        });

        // Full project state: manifest entries, commitment, run states,
        // artifact references.
        group.MapGet("/conform/projects/{projectId}", async (
            string projectId,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            var loaded = await store.LoadAsync(projectId, cancellationToken);
            return loaded.IsFailure
                ? Fail<ConformProject>(loaded.Error.Code, loaded.Error.Message)
                : Results.Ok(ApiResponse<ConformProject>.Ok(loaded.Value));
        });

        // Whole-model save. The route id must match the body id, and the
        // update time is reset to now.
        group.MapPut("/conform/projects/{projectId}", async (
            string projectId,
            ConformProject project,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            // The comparison is ordinal and case-sensitive, so route "ABC" with body "abc" is
            // rejected with a 400.
            if (!string.Equals(projectId, project.ProjectId, StringComparison.Ordinal))
            {
                return Results.BadRequest(ApiResponse<ConformProject>.Fail(
                    "CONFORM_PROJECT_INVALID",
                    "The project id in the route does not match the project body."));
            }

            // Only UpdatedAtUtc is overwritten. Every other field, CreatedAtUtc included, is saved
            // exactly as the client sent it.
            var stamped = project with { UpdatedAtUtc = DateTimeOffset.UtcNow };
            var saved = await store.SaveAsync(stamped, cancellationToken);
            return saved.IsFailure
                ? Fail<ConformProject>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformProject>.Ok(stamped));
        });

        group.MapDelete("/conform/projects/{projectId}", async (
            string projectId,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            // The boolean result from the store is passed back unchanged. A store error such as
            // CONFORM_PROJECT_NOT_FOUND becomes a 404 through Fail.
            var removed = await store.DeleteAsync(projectId, cancellationToken);
            return removed.IsFailure
                ? Fail<bool>(removed.Error.Code, removed.Error.Message)
                : Results.Ok(ApiResponse<bool>.Ok(removed.Value));
        });

        // Commit a suite version as the project pack. Only a suite version
        // the selector accepts can be committed.
        group.MapPost("/conform/projects/{projectId}/pack", async (
            string projectId,
            CommitConformPackRequest request,
            [FromServices] IConformProjectStore store,
            [FromServices] IConformPackSelector selector,
            CancellationToken cancellationToken) =>
        {
            // The project is loaded first, so a missing project returns Fail's status without the
            // selector being called.
            var loaded = await store.LoadAsync(projectId, cancellationToken);
            if (loaded.IsFailure)
            {
                return Fail<ConformProject>(loaded.Error.Code, loaded.Error.Message);
            }

            var now = DateTimeOffset.UtcNow;
            // The same instant goes to the selector and becomes the project's UpdatedAtUtc, so
            // both record one moment.
            var selected = await selector.SelectAsync(request.SuiteId, now, cancellationToken);
            if (selected.IsFailure)
            {
                // Selector errors do not go through Fail. Their status depends only on whether the
                // code is CONFORM_PACK_UNKNOWN (400); every other code is 422, even one Fail would
                // map to 500.
                var failure = ApiResponse<ConformProject>.Fail(
                    selected.Error.Code,
                    selected.Error.Message);

                // An unresolvable suite id is a bad reference; a resolved
                // version that fails validation cannot be committed.
                return selected.Error.Code == "CONFORM_PACK_UNKNOWN"
                    ? Results.BadRequest(failure)
                    : Results.UnprocessableEntity(failure);
            }

            // Any pack committed earlier is replaced outright.
            var committed = loaded.Value with
            {
                Pack = selected.Value,
                UpdatedAtUtc = now,
            };

            var saved = await store.SaveAsync(committed, cancellationToken);
            return saved.IsFailure
                ? Fail<ConformProject>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformProject>.Ok(committed));
        });

        // Open a durable run record in the Running state. The caller names
        // the endpoint it is about to exercise and the pack it runs under.
        group.MapPost("/conform/projects/{projectId}/runs", async (
            string projectId,
            OpenConformRunRequest request,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            var loaded = await store.LoadAsync(projectId, cancellationToken);
            if (loaded.IsFailure)
            {
                return Fail<ConformProjectRun>(loaded.Error.Code, loaded.Error.Message);
            }

            var project = loaded.Value;
            // The named endpoint must already be in the project's Endpoints, matched by ordinal
            // id. Otherwise the request gets a 400 built here, not the 422 Fail would give.
            if (!project.Endpoints.Any(e => string.Equals(
                    e.EndpointId,
                    request.EndpointId,
                    StringComparison.Ordinal)))
            {
                return Results.BadRequest(ApiResponse<ConformProjectRun>.Fail(
                    "CONFORM_PROJECT_INVALID",
                    $"No endpoint '{request.EndpointId}' exists in this project."));
            }

            // The pack and artifact references are copied from the request unchanged. The new
            // run's id is another "n"-format GUID.
            var run = new ConformProjectRun
            {
                RunId = Guid.NewGuid().ToString("n"),
                EndpointId = request.EndpointId,
                ReadinessPackRef = request.ReadinessPackRef,
                ArtifactContextRef = request.ArtifactContextRef,
                StartedAtUtc = DateTimeOffset.UtcNow,
                State = ConformRunState.Running,
            };

            // The run is appended at the end of Runs. ToSummary reads the last element as the
            // latest run state, so this order matters. The project's UpdatedAtUtc is set to the
            // run's start time.
            var saved = await store.SaveAsync(project with
            {
                Runs = project.Runs.Concat([run]).ToArray(),
                UpdatedAtUtc = run.StartedAtUtc,
            }, cancellationToken);

            return saved.IsFailure
                ? Fail<ConformProjectRun>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformProjectRun>.Ok(run));
        });

        // Close a run into the requested state; closing into Running is
        // rejected.
        group.MapPost("/conform/projects/{projectId}/runs/{runId}/close", async (
            string projectId,
            string runId,
            CloseConformRunRequest request,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            // This check runs before any load. A Running target is therefore rejected with a 400
            // even when the project or run does not exist.
            if (request.State == ConformRunState.Running)
            {
                return Results.BadRequest(ApiResponse<ConformProjectRun>.Fail(
                    "CONFORM_PROJECT_INVALID",
                    "A run cannot be closed into the Running state."));
            }

            var loaded = await store.LoadAsync(projectId, cancellationToken);
            if (loaded.IsFailure)
            {
                return Fail<ConformProjectRun>(loaded.Error.Code, loaded.Error.Message);
            }

            var project = loaded.Value;
            // Runs are matched by ordinal id. Only the first match decides whether the run exists
            // and is the base for the closed copy.
            var run = project.Runs.FirstOrDefault(r => string.Equals(
                r.RunId,
                runId,
                StringComparison.Ordinal));

            if (run is null)
            {
                // This goes through Fail, so a missing run returns 404, the same as a missing
                // project.
                return Fail<ConformProjectRun>(
                    "CONFORM_PROJECT_NOT_FOUND",
                    $"No run '{runId}' exists in this project.");
            }

            // The run's current state is not checked, so a run that is already closed or
            // Interrupted can be closed again and gets a new CompletedAtUtc. A null Evidence or
            // Summary keeps the earlier value, so closing cannot clear either field.
            var closed = run with
            {
                State = request.State,
                CompletedAtUtc = DateTimeOffset.UtcNow,
                Evidence = request.Evidence ?? run.Evidence,
                Summary = request.Summary ?? run.Summary,
            };

            // Every run whose id matches is replaced in place, and the order of the array is kept.
            // CompletedAtUtc was set just above, so reading .Value is never done on null here.
            var saved = await store.SaveAsync(project with
            {
                Runs = project.Runs
                    .Select(r => string.Equals(r.RunId, runId, StringComparison.Ordinal)
                        ? closed
                        : r)
                    .ToArray(),
                UpdatedAtUtc = closed.CompletedAtUtc.Value,
            }, cancellationToken);

            return saved.IsFailure
                ? Fail<ConformProjectRun>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformProjectRun>.Ok(closed));
        });

        // Reconciliation: any run left in Running is transitioned to
        // Interrupted and its id returned, so a run never remains open
        // forever after a crash. Idempotent.
        group.MapPost("/conform/projects/{projectId}/reconcile", async (
            string projectId,
            [FromServices] IConformProjectStore store,
            CancellationToken cancellationToken) =>
        {
            var loaded = await store.LoadAsync(projectId, cancellationToken);
            if (loaded.IsFailure)
            {
                return Fail<ConformReconcileResponse>(loaded.Error.Code, loaded.Error.Message);
            }

            var project = loaded.Value;
            // The ids are sorted ordinally so the response order does not depend on the stored
            // order; for example, "b2" and "a1" come back as ["a1", "b2"].
            var interrupted = project.Runs
                .Where(r => r.State == ConformRunState.Running)
                .Select(r => r.RunId)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();

            // With no Running runs nothing is saved and UpdatedAtUtc stays as it was. This is why
            // a second reconcile changes nothing and returns an empty id list.
            if (interrupted.Count == 0)
            {
                return Results.Ok(ApiResponse<ConformReconcileResponse>.Ok(new ConformReconcileResponse
                {
                    Project = project,
                    InterruptedRunIds = Array.Empty<string>(),
                }));
            }

            // Only State changes. An interrupted run's CompletedAtUtc is left as it was, and runs
            // in any other state are copied over unchanged.
            var reconciled = project with
            {
                Runs = project.Runs
                    .Select(r => r.State == ConformRunState.Running
                        ? r with { State = ConformRunState.Interrupted }
                        : r)
                    .ToArray(),
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            };

            var saved = await store.SaveAsync(reconciled, cancellationToken);
            return saved.IsFailure
                ? Fail<ConformReconcileResponse>(saved.Error.Code, saved.Error.Message)
                : Results.Ok(ApiResponse<ConformReconcileResponse>.Ok(new ConformReconcileResponse
                {
                    Project = reconciled,
                    InterruptedRunIds = interrupted,
                }));
        });

        group.MapGet("/conform/projects/{projectId}/export", async (
            string projectId,
            [FromServices] IConformProjectStore store,
            [FromServices] IConformProjectExporter exporter,
            CancellationToken cancellationToken) =>
        {
            // The export is built in memory from the loaded project. Nothing is saved, so
            // exporting leaves the stored project as it was.
            var loaded = await store.LoadAsync(projectId, cancellationToken);
            return loaded.IsFailure
                ? Fail<ConformProjectExport>(loaded.Error.Code, loaded.Error.Message)
                : Results.Ok(ApiResponse<ConformProjectExport>.Ok(exporter.Export(loaded.Value)));
        });

        // The same group is returned so the caller can chain more mappings on it.
        return group;
    }

    /// <summary>
    /// The list-view summary: endpoint and run counts plus the most recent
    /// run state and the open/interrupted run counts.
    /// </summary>
    private static ConformProjectSummaryDto ToSummary(ConformProject project) => new()
    {
        ProjectId = project.ProjectId,
        Name = project.Name,
        CreatedAtUtc = project.CreatedAtUtc,
        UpdatedAtUtc = project.UpdatedAtUtc,
        ReadinessPackRef = project.Pack?.ReadinessPackRef,
        EndpointCount = project.Endpoints.Count,
        RunCount = project.Runs.Count,
        OpenRuns = project.Runs.Count(r => r.State == ConformRunState.Running),
        InterruptedRuns = project.Runs.Count(r => r.State == ConformRunState.Interrupted),
        LastRunState = project.Runs.Count == 0
            ? null
            : project.Runs[^1].State,
    };

    /// <summary>
    /// Wraps an error code and message in a failure envelope and picks the HTTP status from the
    /// code alone.
    /// </summary>
    private static IResult Fail<T>(string code, string message)
    {
        var response = ApiResponse<T>.Fail(code, message);
        // Codes are compared by exact, case-sensitive string match. NOT_FOUND gives 404 and
        // SCHEMA_TOO_NEW gives 409. The five schema, corruption, validation and migration codes
        // give 422, and any other code, including one not listed here, gives a JSON response with
        // status 500.
        return code switch
        {
            "CONFORM_PROJECT_NOT_FOUND" => Results.NotFound(response),
            "CONFORM_PROJECT_SCHEMA_TOO_NEW" => Results.Conflict(response),
            "CONFORM_PROJECT_SCHEMA_MISSING" or
            "CONFORM_PROJECT_CORRUPT" or
            "CONFORM_PROJECT_INVALID" or
            "CONFORM_PROJECT_SCHEMA_UNSUPPORTED" or
            "CONFORM_PROJECT_MIGRATION_FAILED" => Results.UnprocessableEntity(response),
            _ => Results.Json(response, statusCode: StatusCodes.Status500InternalServerError),
        };
    }
}
