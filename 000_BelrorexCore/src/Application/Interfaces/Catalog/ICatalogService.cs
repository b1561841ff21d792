using Belrorex.Core.Domain.Catalog;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Catalog;

/// <summary>The template catalog: scenarios to browse and generate messages from.</summary>
public interface ICatalogService
{
    /// <summary>The scenarios that pass <paramref name="filter"/> (all with none), by id.</summary>
    IReadOnlyList<ScenarioCatalogEntry> ListScenarios(ScenarioCatalogFilter? filter);

    /// <summary>The scenario with id <paramref name="id"/> (case ignored), or null.</summary>
    ScenarioCatalogEntry? GetScenario(string id);

    /// <summary>The scenarios' categories, distinct and in order.</summary>
    IReadOnlyList<string> GetCategories();

    /// <summary>The scenarios' tags, distinct and in order.</summary>
    IReadOnlyList<string> GetTags();

    /// <summary>
    /// Generates <paramref name="count"/> messages of the scenario's type with its patient band;
    /// a failure names an unknown scenario or what generation refused.
    /// </summary>
    Task<Result<IReadOnlyList<string>>> GenerateFromScenario(string scenarioId, int count, GenerationOptions options);
}
