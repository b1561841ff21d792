namespace Belrorex.Core.Domain.Flock;

/// <summary>A saved population recipe: which schema and profile to use and what to generate.</summary>
public sealed class FlockPopulationConfig
{
    /// <summary>The name the config is saved under.</summary>
    public required string Name { get; init; }

    /// <summary>The schema the config is for (a library schema name or a database), empty when none.</summary>
    public string SchemaRef { get; init; } = string.Empty;

    public int Count { get; init; } = 100;

    /// <summary>Export format: <c>sql</c>, <c>csv</c> or <c>json</c>.</summary>
    public string Format { get; init; } = "sql";

    public int? Seed { get; init; }

    public string? GeographicFocus { get; init; }

    public string? EdgeCaseProfile { get; init; }

    /// <summary>The validation rules the population is meant to pass.</summary>
    public List<string> Validations { get; init; } = [];

    /// <summary>The learned profile the config uses, if any.</summary>
    public string? ProfileRef { get; init; }
}
