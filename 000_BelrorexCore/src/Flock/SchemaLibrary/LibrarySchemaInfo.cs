namespace Belrorex.Flock.SchemaLibrary;

/// <summary>A schema the library ships, described; its table and relationship counts come from its DDL.</summary>
public sealed record LibrarySchemaInfo
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public SchemaCategory Category { get; init; }
    public required string Description { get; init; }
    public int TableCount { get; init; }

    /// <summary>How many foreign keys join its tables.</summary>
    public int RelationshipCount { get; init; }

    public required string Version { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
}
