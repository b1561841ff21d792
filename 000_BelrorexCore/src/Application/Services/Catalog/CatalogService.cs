using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Core.Application.Interfaces.Catalog;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Domain.Catalog;
using Belrorex.Core.Generation;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Catalog;

/// <summary>
/// The scenario catalog shipped with the engine (<c>Data/scenario-catalog.json</c>, embedded),
/// loaded once; generation goes through <see cref="IMessageGenerationService"/>.
/// </summary>
public sealed class CatalogService : ICatalogService
{
    private static readonly JsonSerializerOptions JsonOptions = new(ReferenceDataJson.Options)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly Lazy<IReadOnlyList<ScenarioCatalogEntry>> Entries = new(Load);

    private readonly IMessageGenerationService _generation;

    public CatalogService(IMessageGenerationService generation) => _generation = generation;

    public IReadOnlyList<ScenarioCatalogEntry> ListScenarios(ScenarioCatalogFilter? filter) =>
        Entries.Value.Where(e => filter is null || Matches(e, filter)).ToList();

    public ScenarioCatalogEntry? GetScenario(string id) =>
        Entries.Value.FirstOrDefault(e => string.Equals(e.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<string> GetCategories() =>
        Entries.Value.Select(e => e.Category).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<string> GetTags() =>
        Entries.Value.SelectMany(e => e.Tags).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

    public Task<Result<IReadOnlyList<string>>> GenerateFromScenario(string scenarioId, int count, GenerationOptions options)
    {
        var scenario = GetScenario(scenarioId);
        if (scenario is null)
        {
            return Task.FromResult(Result<IReadOnlyList<string>>.Failure(Error.Create(
                "SCENARIO_NOT_FOUND", $"Scenario '{scenarioId}' is not in the catalog.")));
        }

        return _generation.GenerateSyntheticDataAsync(
            scenario.Standard, scenario.MessageType, count, options with { Type = scenario.PatientType });
    }

    private static bool Matches(ScenarioCatalogEntry entry, ScenarioCatalogFilter filter)
    {
        if (!string.IsNullOrWhiteSpace(filter.Category)
            && !string.Equals(entry.Category, filter.Category.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(filter.MessageType)
            && !string.Equals(Normalize(entry.MessageType), Normalize(filter.MessageType), StringComparison.OrdinalIgnoreCase))
            return false;

        if (filter.Tags is { Count: > 0 }
            && !filter.Tags.All(t => entry.Tags.Contains(t.Trim(), StringComparer.OrdinalIgnoreCase)))
            return false;

        if (string.IsNullOrWhiteSpace(filter.SearchQuery)) return true;
        var q = filter.SearchQuery.Trim();
        return entry.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
            || entry.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (entry.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || Normalize(entry.MessageType).Contains(Normalize(q), StringComparison.OrdinalIgnoreCase)
            || entry.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary><c>ADT_A01</c> and <c>ADT^A01</c> name the same type.</summary>
    private static string Normalize(string messageType) => messageType.Trim().Replace('_', '^');

    private static IReadOnlyList<ScenarioCatalogEntry> Load()
    {
        using var stream = ReferenceDataJson.Open("scenario-catalog.json");
        var file = JsonSerializer.Deserialize<CatalogFile>(stream, JsonOptions)
            ?? throw new InvalidDataException("The scenario catalog file is empty.");
        return file.Scenarios.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private sealed record CatalogFile(List<ScenarioCatalogEntry> Scenarios);
}
