namespace Belrorex.Flock.Learning;

/// <summary>A learned profile: a sample of each table of a database, kept under a name.</summary>
public sealed record SchemaProfile
{
    public required string Name { get; init; }

    public string? Database { get; init; }

    public required string Provider { get; init; }

    /// <summary>The most rows read from any one table.</summary>
    public int SampleSize { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    public required IReadOnlyList<TableProfile> Tables { get; init; }

    /// <summary>The profile of the table named <paramref name="name"/>, or null.</summary>
    public TableProfile? FindTable(string? schema, string name) =>
        Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
            && (schema is null || t.Schema is null || string.Equals(t.Schema, schema, StringComparison.OrdinalIgnoreCase)));
}
