using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Catalog;
using Belrorex.Core.Domain.Catalog;
using Belrorex.Core.Generation;

public static class CatalogEndpoints
{
    /// <summary>
    /// Registers every catalog route on the given group and returns that same group, so the call
    /// can be chained with other mappings.
    /// </summary>
    public static RouteGroupBuilder MapCatalogEndpoints(this RouteGroupBuilder group)
    {
        // GET /api/catalog — list scenarios with optional filtering
        group.MapGet("/catalog", (
            [FromQuery] string? category,
            [FromQuery] string? tag,
            [FromQuery] string? messageType,
            [FromServices] ICatalogService catalogService) =>
        {
            // A single tag query value becomes a one-element list. When no tag is given, Tags is
            // null rather than an empty list.
            var filter = new ScenarioCatalogFilter(
                Category: category,
                MessageType: messageType,
                Tags: tag != null ? [tag] : null);

            var scenarios = catalogService.ListScenarios(filter);
            return Results.Ok(ApiResponse<IReadOnlyList<ScenarioCatalogEntry>>.Ok(scenarios));
        });

        // GET /api/catalog/search?q= — full-text search
        group.MapGet("/catalog/search", (
            [FromQuery] string? q,
            [FromServices] ICatalogService catalogService) =>
        {
            // Only SearchQuery is set, so the other filter fields keep their defaults. Any
            // category or tag in the query string is not applied here.
            var filter = new ScenarioCatalogFilter(SearchQuery: q);
            var results = catalogService.ListScenarios(filter);
            return Results.Ok(ApiResponse<IReadOnlyList<ScenarioCatalogEntry>>.Ok(results));
        });

        // GET /api/catalog/{id} — get single scenario
        group.MapGet("/catalog/{id}", (
            [FromRoute] string id,
            [FromServices] ICatalogService catalogService) =>
        {
            var scenario = catalogService.GetScenario(id);
            // A null result from the service is reported as a 404 carrying the NOT_FOUND error
            // envelope, not as an empty success.
            if (scenario == null)
            {
                return Results.NotFound(ApiResponse<ScenarioCatalogEntry>.Fail(
                    "NOT_FOUND",
                    $"Scenario '{id}' not found"));
            }
            return Results.Ok(ApiResponse<ScenarioCatalogEntry>.Ok(scenario));
        });

        // GET /api/catalog/categories — list all categories with counts
        group.MapGet("/catalog/categories", (
            [FromServices] ICatalogService catalogService) =>
        {
            // The routing engine ranks the literal "categories" segment above the {id} parameter,
            // so this route wins no matter the order it was registered in.
            var categories = catalogService.GetCategories();
            // All scenarios are loaded once with a null filter and then counted per category. The
            // cost grows with categories times scenarios.
            var allScenarios = catalogService.ListScenarios(null);
            var result = categories.Select(c => new CategoryInfo(
                Name: c,
                Count: allScenarios.Count(s => string.Equals(s.Category, c, StringComparison.OrdinalIgnoreCase)))).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<CategoryInfo>>.Ok(result));
        });

        // GET /api/catalog/tags — list all tags with counts
        group.MapGet("/catalog/tags", ([FromServices] ICatalogService catalogService) =>
        {
            var tags = catalogService.GetTags();
            var allScenarios = catalogService.ListScenarios(null);
            var result = tags.Select(t => new TagInfo(
                Name: t,
                Count: allScenarios.Count(s => s.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)))).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<TagInfo>>.Ok(result));
        });

        // POST /api/catalog/generate — generate messages from catalog scenarios
        group.MapPost("/catalog/generate", async (
            CatalogGenerateRequest request,
            [FromServices] ICatalogService catalogService,
            [FromServices] IUsageMeteringService metering) =>
        {
            // A null or empty list is rejected with 400 before any generation or metering happens.
            if (request.ScenarioIds == null || request.ScenarioIds.Count == 0)
            {
                return Results.BadRequest(ApiResponse<CatalogGenerateResult>.Fail(
                    "VALIDATION_ERROR",
                    "At least one scenario ID is required"));
            }

            // Every scenario in the request is generated with HL7 version "2.3" and the same
            // options object.
            var options = new GenerationOptions { Hl7Version = "2.3" };
            var allMessages = new List<CatalogScenarioResult>();

            // Scenarios run one after another, each awaited in turn. A failed scenario does not
            // stop the loop: its error message is stored and later scenarios still run.
            foreach (var scenarioId in request.ScenarioIds)
            {
                var result = await catalogService.GenerateFromScenario(scenarioId, request.Count, options);

                allMessages.Add(new CatalogScenarioResult(
                    scenarioId,
                    result.IsSuccess,
                    result.IsSuccess ? result.Value : null,
                    result.IsSuccess ? null : result.Error.Message));
            }

            // Only successful scenarios count toward the metered total. For example, successes
            // with 3 and 2 messages plus one failure give 5.
            var totalLines = allMessages.Where(m => m.Success).Sum(m => m.Messages?.Count ?? 0);
            // One metering event is recorded per validated request, even when the total is 0. The
            // metadata counts requested IDs, failures included, such as {"scenarios":3}.
            await metering.RecordEventAsync("catalog_generate", totalLines,
                System.Text.Json.JsonSerializer.Serialize(new { scenarios = request.ScenarioIds.Count }));

            // The response is 200 even if every scenario failed. Failures show only in each
            // entry's Success flag and error text.
            return Results.Ok(ApiResponse<CatalogGenerateResult>.Ok(new CatalogGenerateResult(allMessages)));
        });

        // POST /api/catalog/generate-and-send — generate messages and record the destination
        group.MapPost("/catalog/generate-and-send", async (
            CatalogGenerateAndSendRequest request,
            [FromServices] ICatalogService catalogService,
            [FromServices] IUsageMeteringService metering) =>
        {
            // The validation, generation and counting match the generate endpoint.
            if (request.ScenarioIds == null || request.ScenarioIds.Count == 0)
            {
                return Results.BadRequest(ApiResponse<CatalogGenerateResult>.Fail(
                    "VALIDATION_ERROR",
                    "At least one scenario ID is required"));
            }

            var options = new GenerationOptions { Hl7Version = "2.3" };
            var allMessages = new List<CatalogScenarioResult>();

            foreach (var scenarioId in request.ScenarioIds)
            {
                var result = await catalogService.GenerateFromScenario(scenarioId, request.Count, options);

                allMessages.Add(new CatalogScenarioResult(
                    scenarioId,
                    result.IsSuccess,
                    result.IsSuccess ? result.Value : null,
                    result.IsSuccess ? null : result.Error.Message));
            }

            var totalLines = allMessages.Where(m => m.Success).Sum(m => m.Messages?.Count ?? 0);
            // Destination is read only here, as a field in the metering metadata. The event name
            // differs from the plain generate endpoint, so the two can be metered apart.
            await metering.RecordEventAsync("catalog_generate_and_send", totalLines,
                System.Text.Json.JsonSerializer.Serialize(new { scenarios = request.ScenarioIds.Count, destination = request.Destination }));

            return Results.Ok(ApiResponse<CatalogGenerateResult>.Ok(new CatalogGenerateResult(allMessages)));
        });

        return group;
    }
}

/// <summary>
/// The category and tag listings return these records, each pairing a name with its scenario count.
/// </summary>
public record CategoryInfo(string Name, int Count);
public record TagInfo(string Name, int Count);

public record CatalogGenerateRequest
{
    public IReadOnlyList<string>? ScenarioIds { get; init; }
    /// <summary>
    /// When the request body omits Count, each scenario is asked for one message.
    /// </summary>
    public int Count { get; init; } = 1;
    public string? Vendor { get; init; }
    public string? Output { get; init; }
}

public record CatalogGenerateAndSendRequest
{
    public IReadOnlyList<string>? ScenarioIds { get; init; }
    /// <summary>
    /// This Count works the same way and also defaults to 1.
    /// </summary>
    public int Count { get; init; } = 1;
    public string? Destination { get; init; }
}
