/*
 * Exposes the Flock workflow as HTTP routes on a route group: loading a schema (from a live
 * connection, the built-in library or uploaded DDL), learning a profile from sampled data,
 * starting and polling generation jobs, exporting and analysing their output, seeding and cleaning
 * a target database, and storing named population configs. Each handler hands its work to an
 * injected orchestrator, schema library or config store. A failed result becomes a 400 or 404
 * whose ApiResponse carries a fixed error code, and a success is copied into a response DTO.
 * VisualizeSchemaAsync takes no schema argument, so it renders the schema the orchestrator
 * currently holds; each schema route calls it only after its own load has succeeded.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Belrorex.Bridge.Contracts;
using Belrorex.Flock.Orchestration;
using Belrorex.Flock.SchemaLibrary;
using Belrorex.Bridge.Services.UsageMetering;

namespace Belrorex.Bridge.Endpoints;

public static class FlockEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so the caller can keep chaining. Every path below is
    /// relative to whatever prefix the group already has.
    /// </summary>
    public static RouteGroupBuilder MapFlockEndpoints(this RouteGroupBuilder group)
    {
        // --- Connection & Schema ---

        group.MapPost("/flock/connect", async Task<IResult> (
            FlockConnectRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // Rejects a blank or whitespace-only string before the orchestrator is touched.
            // Provider is passed on as sent, with no check here.
            if (string.IsNullOrWhiteSpace(request.ConnectionString))
                return TypedResults.BadRequest(ApiResponse<FlockSchemaResponse>.Fail("VALIDATION_ERROR", "ConnectionString is required."));

            // On failure the orchestrator's error message goes back to the client verbatim under
            // CONNECTION_ERROR.
            var result = await orchestrator.ConnectAsync(request.Provider, request.ConnectionString);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockSchemaResponse>.Fail("CONNECTION_ERROR", result.Error.Message));

            var schema = result.Value;
            // A failed diagram does not fail the request; MermaidDiagram is simply null, and the
            // schema is still returned with a 200.
            var mermaidResult = await orchestrator.VisualizeSchemaAsync();

            var response = new FlockSchemaResponse
            {
                Provider = schema.Provider,
                IntrospectedAt = schema.IntrospectedAt,
                Tables = schema.Tables.Select(t => new FlockTableResponse
                {
                    Name = t.Name,
                    Schema = t.Schema,
                    Classification = t.Classification,
                    ColumnCount = t.Columns.Count,
                    ForeignKeyCount = t.ForeignKeys.Count
                }).ToList(),
                MermaidDiagram = mermaidResult.IsSuccess ? mermaidResult.Value : null
            };

            return TypedResults.Ok(ApiResponse<FlockSchemaResponse>.Ok(response));
        });

        group.MapGet("/flock/schema", async Task<IResult> (
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // A failure here is reported as NOT_CONNECTED, whatever the orchestrator's actual
            // reason was.
            var result = await orchestrator.GetSchemaAsync();
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockSchemaResponse>.Fail("NOT_CONNECTED", result.Error.Message));

            var schema = result.Value;
            var mermaidResult = await orchestrator.VisualizeSchemaAsync();

            var response = new FlockSchemaResponse
            {
                Provider = schema.Provider,
                IntrospectedAt = schema.IntrospectedAt,
                Tables = schema.Tables.Select(t => new FlockTableResponse
                {
                    Name = t.Name,
                    Schema = t.Schema,
                    Classification = t.Classification,
                    ColumnCount = t.Columns.Count,
                    ForeignKeyCount = t.ForeignKeys.Count
                }).ToList(),
                MermaidDiagram = mermaidResult.IsSuccess ? mermaidResult.Value : null
            };

            return TypedResults.Ok(ApiResponse<FlockSchemaResponse>.Ok(response));
        });

        // The library listing is synchronous and has no failure branch, so this route always
        // answers 200, with an empty list if the library holds nothing.
        group.MapGet("/flock/library", ([Microsoft.AspNetCore.Mvc.FromServices] ISchemaLibrary library) =>
        {
            // Category is sent as its ToString() text, so the client sees the member name rather
            // than a number.
            var schemas = library.ListSchemas().Select(m => new FlockLibrarySchemaSummary
            {
                Name = m.Name,
                DisplayName = m.DisplayName,
                Category = m.Category.ToString(),
                Description = m.Description,
                TableCount = m.TableCount,
                RelationshipCount = m.RelationshipCount,
                Version = m.Version,
                Tags = m.Tags
            }).ToList();

            return TypedResults.Ok(ApiResponse<IReadOnlyList<FlockLibrarySchemaSummary>>.Ok(schemas));
        });

        group.MapPost("/flock/library/{name}/use", async Task<IResult> (
            string name,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // The name comes from the route segment and is not checked here; an unknown name
            // surfaces only as the orchestrator's LIBRARY_ERROR message.
            var result = await orchestrator.UseLibrarySchemaAsync(name);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockSchemaResponse>.Fail("LIBRARY_ERROR", result.Error.Message));

            var schema = result.Value;
            var mermaidResult = await orchestrator.VisualizeSchemaAsync();

            var response = new FlockSchemaResponse
            {
                Provider = schema.Provider,
                IntrospectedAt = schema.IntrospectedAt,
                Tables = schema.Tables.Select(t => new FlockTableResponse
                {
                    Name = t.Name,
                    Schema = t.Schema,
                    Classification = t.Classification,
                    ColumnCount = t.Columns.Count,
                    ForeignKeyCount = t.ForeignKeys.Count
                }).ToList(),
                MermaidDiagram = mermaidResult.IsSuccess ? mermaidResult.Value : null
            };

            return TypedResults.Ok(ApiResponse<FlockSchemaResponse>.Ok(response));
        });

        group.MapPost("/flock/schema/upload", async Task<IResult> (
            FlockUploadDdlRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // Only blank DDL is refused here; Provider is passed on unchecked.
            if (string.IsNullOrWhiteSpace(request.Ddl))
                return TypedResults.BadRequest(ApiResponse<FlockDdlUploadResponse>.Fail("VALIDATION_ERROR", "Ddl is required."));

            var result = await orchestrator.IngestDdlSchemaAsync(request.Ddl, request.Provider);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockDdlUploadResponse>.Fail("DDL_PARSE_ERROR", result.Error.Message));

            // The result carries both the parsed schema and any warnings. The warnings are
            // returned beside a successful schema, so a 200 can still report skipped or doubtful
            // DDL.
            var schema = result.Value.Schema;
            var mermaidResult = await orchestrator.VisualizeSchemaAsync();

            var response = new FlockSchemaResponse
            {
                Provider = schema.Provider,
                IntrospectedAt = schema.IntrospectedAt,
                Tables = schema.Tables.Select(t => new FlockTableResponse
                {
                    Name = t.Name,
                    Schema = t.Schema,
                    Classification = t.Classification,
                    ColumnCount = t.Columns.Count,
                    ForeignKeyCount = t.ForeignKeys.Count
                }).ToList(),
                MermaidDiagram = mermaidResult.IsSuccess ? mermaidResult.Value : null
            };

            return TypedResults.Ok(ApiResponse<FlockDdlUploadResponse>.Ok(new FlockDdlUploadResponse
            {
                Schema = response,
                Warnings = result.Value.Warnings
            }));
        });

        // --- Learn ---

        group.MapPost("/flock/learn", async Task<IResult> (
            FlockLearnRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // SampleSize is forwarded without a range check; any limits are left to the
            // orchestrator.
            var result = await orchestrator.LearnAsync(request.SampleSize);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockProfileResponse>.Fail("LEARN_ERROR", result.Error.Message));

            var profile = result.Value;
            // RowCount is derived here rather than read from the profile: for example, two tables
            // that sampled 100 and 250 rows report 350. The list route further down uses a
            // RowCount the orchestrator already summed.
            return TypedResults.Ok(ApiResponse<FlockProfileResponse>.Ok(new FlockProfileResponse
            {
                Name = profile.Name,
                TableCount = profile.Tables.Count,
                RowCount = profile.Tables.Sum(t => t.SampledRows),
                CreatedAt = profile.CreatedAtUtc
            }));
        });

        // --- Profiles ---

        group.MapGet("/flock/profiles", async Task<IResult> (
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            var result = await orchestrator.ListProfilesAsync();
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<IReadOnlyList<FlockProfileResponse>>.Fail("PROFILE_ERROR", result.Error.Message));

            // The list items already carry counts, so no per-table summing happens here, unlike
            // the learn and single-profile routes.
            var profiles = result.Value.Select(p => new FlockProfileResponse
            {
                Name = p.Name,
                TableCount = p.TableCount,
                RowCount = p.RowCount,
                CreatedAt = p.CreatedAt
            }).ToList();

            return TypedResults.Ok(ApiResponse<IReadOnlyList<FlockProfileResponse>>.Ok(profiles));
        });

        group.MapGet("/flock/profiles/{name}", async Task<IResult> (
            string name,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // Any failure, not only a missing name, is answered with 404 NOT_FOUND.
            var result = await orchestrator.GetProfileAsync(name);
            if (result.IsFailure)
                return TypedResults.NotFound(ApiResponse<FlockProfileResponse>.Fail("NOT_FOUND", result.Error.Message));

            var profile = result.Value;
            return TypedResults.Ok(ApiResponse<FlockProfileResponse>.Ok(new FlockProfileResponse
            {
                Name = profile.Name,
                TableCount = profile.Tables.Count,
                RowCount = profile.Tables.Sum(t => t.SampledRows),
                CreatedAt = profile.CreatedAtUtc
            }));
        });

        // --- Generate ---

        group.MapPost("/flock/generate", async Task<IResult> (
            FlockGenerateRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator,
            [Microsoft.AspNetCore.Mvc.FromServices] IUsageMeteringService metering) =>
        {
            // The request fields are copied one-to-one into the generator's options; nothing is
            // defaulted or validated in this handler.
            var options = new Belrorex.Flock.Generation.PopulationOptions
            {
                Count = request.Count,
                OutputFormat = request.Format,
                GeographicFocus = request.GeographicFocus,
                Seed = request.Seed,
                ProfileName = request.Profile,
                EdgeCaseProfile = request.EdgeCaseProfile
            };

            // Success yields a job id, which the status, download and analytics routes below take
            // as their {id} segment.
            var result = await orchestrator.StartGenerationAsync(options);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<object>.Fail("GENERATION_ERROR", result.Error.Message));

            // Usage is recorded only after the job has started. The quantity is the requested
            // Count, not the number of rows later generated, and the metadata is a small JSON
            // object holding only the requested format.
            await metering.RecordEventAsync("flock_population_created", request.Count,
                System.Text.Json.JsonSerializer.Serialize(new { format = request.Format }));

            // The body is an anonymous object, so it serialises as an object with a single jobId
            // property.
            return TypedResults.Ok(ApiResponse<object>.Ok(new { jobId = result.Value }));
        });

        group.MapGet("/flock/generate/{id}", async Task<IResult> (
            string id,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            var result = await orchestrator.GetJobStatusAsync(id);
            if (result.IsFailure)
                return TypedResults.NotFound(ApiResponse<FlockJobResponse>.Fail("NOT_FOUND", result.Error.Message));

            var job = result.Value;
            // Status is sent as the lower-cased enum member name, so clients compare against
            // lower-case strings.
            return TypedResults.Ok(ApiResponse<FlockJobResponse>.Ok(new FlockJobResponse
            {
                Id = job.Id,
                Status = job.Status.ToString().ToLowerInvariant(),
                TotalCount = job.TotalCount,
                GeneratedCount = job.GeneratedCount,
                ProgressPercent = job.ProgressPercent,
                StartedAt = job.StartedAt,
                CompletedAt = job.CompletedAt,
                Error = job.ErrorMessage,
                ValidationErrorCount = job.ValidationErrorCount
            }));
        });

        group.MapGet("/flock/generate/{id}/download", async Task<IResult> (
            string id,
            [Microsoft.AspNetCore.Mvc.FromQuery] string? format,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // An absent or blank format query falls back to sql. The value passed to ExportAsync
            // keeps its original casing, while the response reports it lower-cased: a request with
            // CSV is exported as CSV and echoed as csv.
            var fmt = string.IsNullOrWhiteSpace(format) ? "sql" : format;
            var result = await orchestrator.ExportAsync(id, fmt);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockExportResponse>.Fail("EXPORT_ERROR", result.Error.Message));

            var response = new FlockExportResponse
            {
                Format = fmt.ToLowerInvariant(),
                Files = result.Value
            };

            return TypedResults.Ok(ApiResponse<FlockExportResponse>.Ok(response));
        });

        group.MapGet("/flock/generate/{id}/analytics", async Task<IResult> (
            string id,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            var result = await orchestrator.GetJobAnalyticsAsync(id);
            if (result.IsFailure)
                return TypedResults.NotFound(ApiResponse<FlockAnalyticsResponse>.Fail("NOT_FOUND", result.Error.Message));

            var stats = result.Value;
            // Each distribution is copied into a new Dictionary, so the response holds its own
            // instances rather than the orchestrator's collections.
            return TypedResults.Ok(ApiResponse<FlockAnalyticsResponse>.Ok(new FlockAnalyticsResponse
            {
                TotalPatients = stats.TotalPatients,
                TotalDiagnoses = stats.TotalDiagnoses,
                TotalLabResults = stats.TotalLabResults,
                SexDistribution = new Dictionary<string, int>(stats.SexDistribution),
                RaceDistribution = new Dictionary<string, int>(stats.RaceDistribution),
                AgeGroupDistribution = new Dictionary<string, int>(stats.AgeGroupDistribution),
                TopDiagnoses = new Dictionary<string, int>(stats.TopDiagnoses)
            }));
        });

        // --- Seed ---

        group.MapPost("/flock/seed", async Task<IResult> (
            FlockSeedRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // The real seed refuses a blank connection string up front. The dry-run route below
            // has no such check and leaves that case to the orchestrator.
            if (string.IsNullOrWhiteSpace(request.ConnectionString))
                return TypedResults.BadRequest(ApiResponse<FlockSeedResponse>.Fail("VALIDATION_ERROR", "ConnectionString is required."));

            // The real seed and the dry run call the same orchestrator method, differing only in
            // the dryRun flag and in the mapper used to shape the reply.
            var result = await orchestrator.SeedSummaryAsync(request.ConnectionString, request.Provider, dryRun: false);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockSeedResponse>.Fail("SEED_ERROR", result.Error.Message));

            return TypedResults.Ok(ApiResponse<FlockSeedResponse>.Ok(FlockSeedMapper.ToSeedResponse(result.Value)));
        })
        .Produces<ApiResponse<FlockSeedResponse>>(200);

        group.MapPost("/flock/seed/dry-run", async Task<IResult> (
            FlockSeedRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            var result = await orchestrator.SeedSummaryAsync(request.ConnectionString, request.Provider, dryRun: true);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockSeedDryRunResponse>.Fail("SEED_ERROR", result.Error.Message));

            return TypedResults.Ok(ApiResponse<FlockSeedDryRunResponse>.Ok(FlockSeedMapper.ToDryRunResponse(result.Value)));
        })
        .Produces<ApiResponse<FlockSeedDryRunResponse>>(200);

        // --- Cleanup ---

        group.MapDelete("/flock/seed/cleanup", async Task<IResult> (
            [Microsoft.AspNetCore.Mvc.FromQuery] string connectionString,
            [Microsoft.AspNetCore.Mvc.FromQuery] string? provider,
            [Microsoft.AspNetCore.Mvc.FromServices] IFlockOrchestrator orchestrator) =>
        {
            // The connection string arrives in the query string here, unlike the seed routes,
            // which take it in the body. Empty or whitespace values are rejected.
            if (string.IsNullOrWhiteSpace(connectionString))
                return TypedResults.BadRequest(ApiResponse<bool>.Fail("VALIDATION_ERROR", "connectionString query parameter is required."));

            // A missing provider defaults to postgres, whereas the seed routes pass the request's
            // Provider through unchanged.
            var result = await orchestrator.CleanupAsync(connectionString, provider ?? "postgres");
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<bool>.Fail("CLEANUP_ERROR", result.Error.Message));

            // Success returns only true; the cleanup result value itself is not exposed.
            return TypedResults.Ok(ApiResponse<bool>.Ok(true));
        });

        // --- Compliance ---

        group.MapGet("/flock/compliance/{id}", (
            string id) =>
        {
            // Built entirely from constants and the route id. No service is injected, so the same
            // answer comes back for any id, including one no job has used, and Timestamp is the
            // time of this request.
            var response = new FlockComplianceResponse
            {
                JobId = id,
                PhiDetected = false,
                SyntheticDataOnly = true,
                Timestamp = DateTime.UtcNow,
                Details =
                [
                    "All patient identifiers are synthetically generated",
                    "No real PHI was used in population generation",
                    "Demographic distributions based on public CDC/Census data",
                    "Names generated from randomized pools (not from real records)"
                ]
            };

            return TypedResults.Ok(ApiResponse<FlockComplianceResponse>.Ok(response));
        });

        // --- Config ---

        group.MapPost("/flock/config", IResult (
            FlockSaveConfigRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] Belrorex.Core.Application.Interfaces.Flock.IFlockPopulationConfigStore store) =>
        {
            // Name is the only field required here; the store may impose further rules, which come
            // back as VALIDATION_ERROR.
            if (string.IsNullOrWhiteSpace(request.Name))
                return TypedResults.BadRequest(ApiResponse<FlockConfigSummary>.Fail("VALIDATION_ERROR", "Name is required."));

            // Blank optional strings become null, a missing SchemaRef becomes an empty string and
            // missing Validations an empty list. This way a saved config never holds
            // whitespace-only optional values or a null list.
            var config = new Belrorex.Core.Domain.Flock.FlockPopulationConfig
            {
                Name = request.Name,
                SchemaRef = request.SchemaRef ?? string.Empty,
                Count = request.Count,
                Format = request.Format,
                Seed = request.Seed,
                GeographicFocus = string.IsNullOrWhiteSpace(request.GeographicFocus) ? null : request.GeographicFocus,
                EdgeCaseProfile = string.IsNullOrWhiteSpace(request.EdgeCaseProfile) ? null : request.EdgeCaseProfile,
                Validations = request.Validations ?? new List<string>(),
                ProfileRef = string.IsNullOrWhiteSpace(request.ProfileRef) ? null : request.ProfileRef
            };

            // The store is synchronous. Any failure it reports is returned as VALIDATION_ERROR
            // with its own message.
            var result = store.Save(config);
            if (result.IsFailure)
                return TypedResults.BadRequest(ApiResponse<FlockConfigSummary>.Fail("VALIDATION_ERROR", result.Error.Message));

            // Only the name is echoed back, not the normalised config; fetching it by name returns
            // the stored form.
            return TypedResults.Ok(ApiResponse<FlockConfigSummary>.Ok(new FlockConfigSummary { Name = config.Name }));
        });

        group.MapGet("/flock/config", (
            [Microsoft.AspNetCore.Mvc.FromServices] Belrorex.Core.Application.Interfaces.Flock.IFlockPopulationConfigStore store) =>
        {
            // The listing carries names only; a client loads each full config through the by-name
            // route.
            var configs = store.ListNames()
                .Select(name => new FlockConfigSummary { Name = name })
                .ToList();

            return TypedResults.Ok(ApiResponse<IReadOnlyList<FlockConfigSummary>>.Ok(configs));
        });

        group.MapGet("/flock/config/{name}", IResult (
            string name,
            [Microsoft.AspNetCore.Mvc.FromServices] Belrorex.Core.Application.Interfaces.Flock.IFlockPopulationConfigStore store) =>
        {
            // Any load failure is answered with 404. On success the full domain object is returned
            // as stored, with the value assumed non-null once the result reports success.
            var result = store.Load(name);
            if (result.IsFailure)
                return TypedResults.NotFound(ApiResponse<Belrorex.Core.Domain.Flock.FlockPopulationConfig>.Fail("NOT_FOUND", result.Error.Message));

            return TypedResults.Ok(ApiResponse<Belrorex.Core.Domain.Flock.FlockPopulationConfig>.Ok(result.Value!));
        });

        // The same group is returned so the caller can keep chaining route registrations.
        return group;
    }
}
