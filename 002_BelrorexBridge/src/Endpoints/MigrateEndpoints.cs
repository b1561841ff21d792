/*
 * Maps the migrate HTTP API onto a route group: listing views, testing a source connection,
 * inspecting a checkpoint, starting, polling and cancelling export runs, binding or clearing an
 * analyst context, and six analyst operations. Every handler wraps its outcome in an ApiResponse
 * envelope, and a failed service result becomes a 400 or 404 carrying the service's error code and
 * message. Export runs go through MigrateRunJobService, whose snapshots carry a RunId that the get
 * and cancel routes take as their path parameter. The six analyst routes convert their bridge
 * request into an application request, await IMigrateAnalystService, and hand the LumenToolResult
 * to AnalystResult, which returns it as raw JSON.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Execution;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Migrate HTTP endpoints over the dependency-neutral <see cref="IMigrateRunService"/> application seam.
/// </summary>
public static class MigrateEndpoints
{
    /// <summary>
    /// Registers every route on the given group and returns that same group so the caller can keep
    /// chaining.
    /// </summary>
    public static RouteGroupBuilder MapMigrateEndpoints(this RouteGroupBuilder group)
    {
        // ListViews is called synchronously and its list is always returned with 200; there is no
        // failure branch.
        group.MapGet("/migrate/views", ([FromServices] IMigrateRunService service) => Results.Ok(ApiResponse<IReadOnlyList<MigrateViewDescriptor>>.Ok(service.ListViews())))
            .WithName("MigrateListViews")
            .WithTags("Migrate")
            .Produces<ApiResponse<IReadOnlyList<MigrateViewDescriptor>>>();

        group.MapPost("/migrate/connections/test", async (MigrateConnectionTestRequest request, [FromServices] IMigrateRunService service, CancellationToken cancellationToken) =>
            {
                // This whitespace check is the only validation done here; a blank or null source
                // yields 400 with code InvalidCommand before the service is called.
                if (string.IsNullOrWhiteSpace(request.Source))
                {
                    return Results.BadRequest(ApiResponse<MigrateConnectionTestResult>.Fail("InvalidCommand", "A source connection string is required."));
                }

                // The service returns a plain MigrateConnectionTestResult rather than a Result, so
                // whatever it reports is sent back with 200.
                var result = await service.TestConnectionAsync(request.Source, cancellationToken).ConfigureAwait(false);
                return Results.Ok(ApiResponse<MigrateConnectionTestResult>.Ok(result));
            })
            .WithName("MigrateTestConnection")
            .WithTags("Migrate")
            .Produces<ApiResponse<MigrateConnectionTestResult>>()
            .Produces<ApiResponse<MigrateConnectionTestResult>>(400);

        group.MapPost("/migrate/checkpoints/inspect", (MigrateCheckpointInspectionRequest request, [FromServices] IMigrateRunService service) =>
            {
                // No validation happens here: a null or unusable OutputDirectory is left to
                // InspectCheckpoint, and its failure surfaces as 400.
                var result = service.InspectCheckpoint(request.OutputDirectory);
                return result.IsSuccess
                    ? Results.Ok(ApiResponse<MigrateCheckpointInspection>.Ok(result.Value))
                    : Results.BadRequest(ApiResponse<MigrateCheckpointInspection>.Fail(result.Error.Code, result.Error.Message));
            })
            .WithName("MigrateInspectCheckpoint")
            .WithTags("Migrate")
            .Produces<ApiResponse<MigrateCheckpointInspection>>()
            .Produces<ApiResponse<MigrateCheckpointInspection>>(400);

        group.MapPost("/migrate/exports", (MigrateStartExportRequest request, [FromServices] MigrateRunJobService jobs) =>
            {
                // Every request field is copied one-to-one into the command, so adding a field to
                // the request means adding it here too; checking the values is left to Start.
                var command = new MigrateRunCommand(
                    Source: request.Source,
                    OutputDirectory: request.OutputDirectory,
                    Resources: request.Resources,
                    Since: request.Since,
                    BatchSize: request.BatchSize,
                    Deidentify: request.Deidentify,
                    DeidentificationSalt: request.DeidentificationSalt,
                    DeidentificationDateShift: request.DeidentificationDateShift,
                    Resume: request.Resume,
                    DryRun: request.DryRun,
                    SourceAdapter: request.SourceAdapter);
                // Any Start failure maps to 400. On success the 202 response carries the first
                // snapshot and a Location built as a literal path beginning with /api plus the
                // snapshot's RunId, not derived from the group's prefix.
                var started = jobs.Start(command);
                return started.IsSuccess
                    ? Results.Accepted($"/api/migrate/exports/{started.Value.RunId}", ApiResponse<MigrateRunSnapshot>.Ok(started.Value))
                    : Results.BadRequest(ApiResponse<MigrateRunSnapshot>.Fail(started.Error.Code, started.Error.Message));
            })
            .WithName("MigrateStartExport")
            .WithTags("Migrate")
            .Produces<ApiResponse<MigrateRunSnapshot>>(StatusCodes.Status202Accepted)
            .Produces<ApiResponse<MigrateRunSnapshot>>(400);

        group.MapGet("/migrate/exports/{runId}", (string runId, [FromServices] MigrateRunJobService jobs) =>
            {
                // Every failure from Get maps to 404, whatever its error code, so callers cannot
                // tell an unknown id from other lookup errors.
                var result = jobs.Get(runId);
                return result.IsSuccess
                    ? Results.Ok(ApiResponse<MigrateRunSnapshot>.Ok(result.Value))
                    : Results.NotFound(ApiResponse<MigrateRunSnapshot>.Fail(result.Error.Code, result.Error.Message));
            })
            .WithName("MigrateGetExport")
            .WithTags("Migrate")
            .Produces<ApiResponse<MigrateRunSnapshot>>()
            .Produces<ApiResponse<MigrateRunSnapshot>>(404);

        group.MapPost("/migrate/exports/{runId}/cancel", (string runId, [FromServices] MigrateRunJobService jobs) =>
            {
                // As with Get, any Cancel failure is reported as 404; on success the snapshot the
                // job service returns is echoed back.
                var result = jobs.Cancel(runId);
                return result.IsSuccess
                    ? Results.Ok(ApiResponse<MigrateRunSnapshot>.Ok(result.Value))
                    : Results.NotFound(ApiResponse<MigrateRunSnapshot>.Fail(result.Error.Code, result.Error.Message));
            })
            .WithName("MigrateCancelExport")
            .WithTags("Migrate")
            .Produces<ApiResponse<MigrateRunSnapshot>>()
            .Produces<ApiResponse<MigrateRunSnapshot>>(404);

        group.MapPut("/migrate/analyst/context", (MigrateAnalystContextRequest request, [FromServices] MigrateAnalystContextStore context) =>
            {
                // All three values are required together; for example, a request with a source and
                // directory but an empty resource list is rejected with
                // MIGRATE_ANALYST_INVALID_CONTEXT.
                if (string.IsNullOrWhiteSpace(request.Source) || string.IsNullOrWhiteSpace(request.OutputDirectory) || request.Resources.Count == 0)
                {
                    return Results.BadRequest(ApiResponse<MigrateAnalystContextStatus>.Fail("MIGRATE_ANALYST_INVALID_CONTEXT", "Source, output directory, and at least one resource are required."));
                }

                // The status returned next is built from the request values, not read back from
                // the store after Bind.
                context.Bind(new MigrateAnalystContext(request.Source, request.OutputDirectory, request.Resources, request.SourceAdapter));
                return Results.Ok(ApiResponse<MigrateAnalystContextStatus>.Ok(new MigrateAnalystContextStatus(true, true, request.Resources.Count, request.SourceAdapter)));
            })
            .WithName("MigrateBindAnalystContext")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<MigrateAnalystContextStatus>>()
            .Produces<ApiResponse<MigrateAnalystContextStatus>>(400);

        group.MapDelete("/migrate/analyst/context", ([FromServices] MigrateAnalystContextStore context) =>
            {
                // Clear is called unconditionally and the reply is a fixed unbound status with
                // zero resources and no adapter, so it succeeds even when nothing was bound.
                context.Clear();
                return Results.Ok(ApiResponse<MigrateAnalystContextStatus>.Ok(new MigrateAnalystContextStatus(false, false, 0, null)));
            })
            .WithName("MigrateUnbindAnalystContext")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<MigrateAnalystContextStatus>>();

        // Passes source, resources, rows per resource and adapter straight through; any limits on
        // these are enforced by the analyst service, not here.
        group.MapPost("/migrate/analyst/assess", async (MigrateAssessmentBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.AssessAsync(new MigrateAssessmentRequest(request.Source, request.Resources, request.RowsPerResource, request.SourceAdapter), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateAssessSource")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        // The mapping plan needs only resources and adapter; unlike assessment it takes no source.
        group.MapPost("/migrate/analyst/mapping-plan", async (MigrateMappingPlanBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.DraftMappingPlanAsync(new MigrateMappingPlanRequest(request.Resources, request.SourceAdapter), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateDraftMappingPlan")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        // MaximumResources is forwarded unchanged to cap the sample conversion inside the service.
        group.MapPost("/migrate/analyst/sample", async (MigrateSampleBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.ConvertSampleAsync(new MigrateSampleConversionRequest(request.Source, request.Resources, request.MaximumResources, request.SourceAdapter), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateConvertSample")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        // Like the reconciliation and cutover routes below, exception explanation is keyed only by
        // the output directory of a run.
        group.MapPost("/migrate/analyst/exceptions", async (MigrateExceptionsBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.ExplainExceptionsAsync(new MigrateExceptionExplanationRequest(request.OutputDirectory), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateExplainExceptions")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        // Reads the same output directory as the exceptions route, so both analyze a run already
        // written there.
        group.MapPost("/migrate/analyst/reconciliation", async (MigrateReconciliationBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.AnalyzeReconciliationAsync(new MigrateReconciliationAnalysisRequest(request.OutputDirectory), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateAnalyzeReconciliation")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        // Cutover readiness likewise works from the output directory alone and goes through the
        // same AnalystResult mapping.
        group.MapPost("/migrate/analyst/cutover", async (MigrateCutoverReadinessBridgeRequest request, [FromServices] IMigrateAnalystService analyst, [FromServices] LumenToolResultJsonCodec lumenCodec, CancellationToken cancellationToken) =>
            AnalystResult(lumenCodec, await analyst.AssessCutoverReadinessAsync(new MigrateCutoverReadinessRequest(request.OutputDirectory), cancellationToken).ConfigureAwait(false)))
            .WithName("MigrateCutoverReadiness")
            .WithTags("Migrate", "Lumen")
            .Produces<ApiResponse<JsonElement>>()
            .Produces<ApiResponse<JsonElement>>(400);

        return group;
    }

    /// <summary>
    /// A JSON null element used as Data in failure envelopes; a default JsonElement has an
    /// Undefined kind and throws when serialized, so failures need a real null value here.
    /// </summary>
    private static readonly JsonElement NullElement = JsonSerializer.SerializeToElement<object?>(null, (JsonSerializerOptions?)null);

    /// <summary>
    /// Turns an analyst outcome into one of three responses: 400 when the analyst fails, 500 when
    /// the codec cannot serialize the result, otherwise 200 with the serialized result embedded as
    /// raw JSON.
    /// </summary>
    private static IResult AnalystResult(LumenToolResultJsonCodec codec, Result<Belrorex.Core.Application.Services.Intelligence.Artifacts.LumenToolResult> result)
    {
        if (result.IsFailure)
        {
            // The analyst's own failure is treated as a request problem, so its code and message
            // go back with 400.
            return Results.BadRequest(ApiResponse<JsonElement>.Fail(result.Error.Code, result.Error.Message) with { Data = NullElement });
        }

        var serialized = codec.Serialize(result.Value);
        if (serialized.IsFailure)
        {
            // A codec failure happens after the analyst succeeded, so it is reported as a server
            // error with status 500 rather than 400.
            return Results.Json(ApiResponse<JsonElement>.Fail(serialized.Error.Code, serialized.Error.Message) with { Data = NullElement }, statusCode: StatusCodes.Status500InternalServerError);
        }

        // The codec's string is parsed back into a document so the envelope embeds it as
        // structured JSON instead of a quoted string.
        using var document = JsonDocument.Parse(serialized.Value);
        var envelope = document.RootElement;
        // Clone is required because the document is disposed when the method returns, and an
        // element that is not cloned would then point at released memory.
        return Results.Ok(ApiResponse<JsonElement>.Ok(envelope.Clone()));
    }
}
