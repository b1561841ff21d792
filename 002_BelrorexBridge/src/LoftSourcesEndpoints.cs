/*
 * Provides the HTTP endpoints for message sources: runtime status and health from
 * IMessageSourceRegistry, monitoring configuration read through ISourceConfigurationLoader,
 * updates through ISourceConfigurationWriter, and a reload that re-registers sources from loaded
 * configuration. Each dependency is declared nullable, so a missing service is answered per route
 * and does not fail the request: the status list returns an empty 200, health returns 404, and the
 * config and reload routes return 400 NOT_CONFIGURED. Every name lookup compares
 * case-insensitively. Two private mappers flatten registry status and source definitions into
 * response contracts.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Ingestion;

// Registers /loft/sources REST endpoints on the Bridge API.
public static class LoftSourcesEndpoints
{
    /// <summary>
    /// Adds all six routes to the given group and returns that same group, so registration calls
    /// can be chained.
    /// </summary>
    public static RouteGroupBuilder MapLoftSourcesEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/sources", ([FromServices] IMessageSourceRegistry? registry) =>
        {
            // With no registry, the caller gets an empty list and a 200 rather than an error,
            // unlike the health route below.
            if (registry is null)
            {
                return Results.Ok(ApiResponse<IReadOnlyList<SourceStatusResponse>>.Ok(Array.Empty<SourceStatusResponse>()));
            }

            var statuses = registry.GetSourceStatuses()
                .Select(ToStatusResponse)
                .ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<SourceStatusResponse>>.Ok(statuses));
        });

        group.MapGet("/loft/sources/{name}/health", (
            string name,
            [FromServices] IMessageSourceRegistry? registry) =>
        {
            if (registry is null)
            {
                return Results.NotFound(ApiResponse<SourceStatusResponse>.Fail("NOT_FOUND", "Source registry not configured."));
            }

            var statuses = registry.GetSourceStatuses();
            // Health matches on Name, ignoring case, like the config routes.
            var status = statuses.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            // When no status has a matching name, the route returns 404 and names the source
            // exactly as the caller typed it.
            if (status is null)
            {
                return Results.NotFound(ApiResponse<SourceStatusResponse>.Fail(
                    "NOT_FOUND", $"Source '{name}' not found."));
            }

            return Results.Ok(ApiResponse<SourceStatusResponse>.Ok(ToStatusResponse(status)));
        });

        group.MapGet("/loft/sources/config", ([FromServices] ISourceConfigurationLoader? configLoader) =>
        {
            if (configLoader is null)
            {
                return Results.BadRequest(ApiResponse<IReadOnlyList<SourceMonitoringConfigResponse>>.Fail(
                    "NOT_CONFIGURED", "Source configuration not available."));
            }

            // The configuration is loaded again on every request, so the response shows whatever
            // the loader returns at call time.
            var config = configLoader.Load();
            var configs = config.Sources
                .Select(ToConfigResponse)
                .ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<SourceMonitoringConfigResponse>>.Ok(configs));
        });

        group.MapGet("/loft/sources/{name}/config", (
            string name,
            [FromServices] ISourceConfigurationLoader? configLoader) =>
        {
            if (configLoader is null)
            {
                return Results.BadRequest(ApiResponse<SourceMonitoringConfigResponse>.Fail(
                    "NOT_CONFIGURED", "Source configuration not available."));
            }

            var config = configLoader.Load();
            // Config lookups match on Name, ignoring case, like the health route.
            var source = config.Sources.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            if (source is null)
            {
                return Results.NotFound(ApiResponse<SourceMonitoringConfigResponse>.Fail(
                    "NOT_FOUND", $"Source '{name}' is not configured."));
            }

            return Results.Ok(ApiResponse<SourceMonitoringConfigResponse>.Ok(ToConfigResponse(source)));
        });

        // The new monitoring settings come entirely from the request body. This handler merges
        // nothing with the current definition before passing them to the writer.
        group.MapPut("/loft/sources/{name}/config", (
            string name,
            [FromBody] UpdateSourceMonitoringConfigRequest request,
            [FromServices] ISourceConfigurationLoader? configLoader,
            [FromServices] ISourceConfigurationWriter? configWriter) =>
        {
            // Both services are required: the writer applies the change and the loader reads it
            // back for the response.
            if (configLoader is null || configWriter is null)
            {
                return Results.BadRequest(ApiResponse<SourceMonitoringConfigResponse>.Fail(
                    "NOT_CONFIGURED", "Source configuration not available."));
            }

            var monitoring = new SourceMonitoringSettings
            {
                ValidationMode = request.ValidationMode,
                Profile = request.Profile,
                AlertOnWarnings = request.AlertOnWarnings,
                SilenceThreshold = request.SilenceThreshold,
                ExpectFirstMessageWithin = request.ExpectFirstMessageWithin,
                QuietHours = request.QuietHours,
                TrackOrderLinkage = request.TrackOrderLinkage,
                VerifyIdentity = request.VerifyIdentity,
                MpiEndpoint = request.MpiEndpoint,
                MpiTimeout = request.MpiTimeout
            };

            // A failed result is mapped by its error code. SOURCE_NOT_FOUND becomes 404 and every
            // other code becomes 400, with the writer's code and message passed through.
            var result = configWriter.UpdateMonitoring(name, monitoring);
            if (result.IsFailure)
            {
                var error = ApiResponse<SourceMonitoringConfigResponse>.Fail(
                    result.Error!.Code, result.Error.Message);
                return result.Error.Code == "SOURCE_NOT_FOUND"
                    ? Results.NotFound(error)
                    : Results.BadRequest(error);
            }

            // Return the updated config
            var config = configLoader.Load();
            // After a successful write, the configuration is loaded and searched again. The
            // response therefore shows what the loader now returns, and if the source can't be
            // found there the route still answers 404.
            var updated = config.Sources.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            if (updated is not null)
            {
                return Results.Ok(ApiResponse<SourceMonitoringConfigResponse>.Ok(ToConfigResponse(updated)));
            }

            return Results.NotFound(ApiResponse<SourceMonitoringConfigResponse>.Fail(
                "NOT_FOUND", $"Source '{name}' is not configured."));
        });

        // Reload needs both services, because it loads the configuration and hands it to the
        // registry to register sources.
        group.MapPost("/loft/sources/reload", (
            [FromServices] ISourceConfigurationLoader? configLoader,
            [FromServices] IMessageSourceRegistry? registry) =>
        {
            if (configLoader is null || registry is null)
            {
                return Results.BadRequest(ApiResponse<ReloadResponse>.Fail(
                    "NOT_CONFIGURED", "Source ingestion not configured."));
            }

            // Count is the number of sources in the loaded configuration, taken after
            // registration. It is not a count of sources that actually started.
            var config = configLoader.Load();
            registry.RegisterFromConfiguration(config);

            return Results.Ok(ApiResponse<ReloadResponse>.Ok(new ReloadResponse
            {
                Message = "Sources reloaded from configuration.",
                Count = config.Sources.Count
            }));
        });

        return group;
    }

    /// <summary>
    /// DateTimeOffset.DateTime drops the offset and keeps the clock time, and a null LastMessageAt
    /// stays null.
    /// </summary>
    private static SourceStatusResponse ToStatusResponse(MessageSourceStatus status) => new()
    {
        SourceType = status.SourceType,
        IsRunning = status.IsRunning,
        LastMessageAt = status.LastMessageAt?.DateTime,
        MessagesReceived = status.MessagesReceived,
        ErrorCount = status.ErrorCount,
        IsHealthy = status.IsHealthy,
        ConsecutiveFailures = status.ConsecutiveFailures,
        Name = status.Name,
        InterfaceId = status.InterfaceId,
        InterfaceIdIsPrefix = status.InterfaceIdIsPrefix
    };

    /// <summary>
    /// Copies the source's identity fields and its monitoring settings one to one into the
    /// response.
    /// </summary>
    private static SourceMonitoringConfigResponse ToConfigResponse(SourceDefinition definition) => new()
    {
        Name = definition.Name,
        Type = definition.Type,
        InterfaceId = definition.InterfaceId,
        ValidationMode = definition.ValidationMode,
        Profile = definition.Profile,
        AlertOnWarnings = definition.AlertOnWarnings,
        SilenceThreshold = definition.SilenceThreshold,
        ExpectFirstMessageWithin = definition.ExpectFirstMessageWithin,
        QuietHours = definition.QuietHours,
        TrackOrderLinkage = definition.TrackOrderLinkage,
        VerifyIdentity = definition.VerifyIdentity,
        MpiEndpoint = definition.MpiEndpoint,
        MpiTimeout = definition.MpiTimeout
    };
}
