/*
 * Records that report catalog generation, one result per scenario, with its messages or error.
 */
namespace Belrorex.Bridge;

public record CatalogScenarioResult(string ScenarioId, bool Success, IReadOnlyList<string> Messages, string? Error);

public record CatalogGenerateResult(IReadOnlyList<CatalogScenarioResult> Results);
