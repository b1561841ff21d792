namespace Belrorex.Flock.Seeding;

/// <summary>
/// What a seed needs to know of the rows already in the target: for foreign keys that point at
/// tables the seed may not write, the key values found there; and the highest integer key of tables
/// whose key the database does not assign.
/// </summary>
public sealed record SeedTargetState(
    IReadOnlyDictionary<string, IReadOnlyList<object?[]>> ExistingKeys,
    IReadOnlyDictionary<string, long> IntegerKeyBase)
{
    /// <summary>A target with no rows (an export with no database).</summary>
    public static SeedTargetState Empty { get; } = new(new Dictionary<string, IReadOnlyList<object?[]>>(), new Dictionary<string, long>());

    /// <summary>The key of <see cref="ExistingKeys"/> for foreign key <paramref name="constraintName"/> of table <paramref name="qualifiedTable"/>.</summary>
    public static string KeyOf(string qualifiedTable, string constraintName) =>
        qualifiedTable.ToLowerInvariant() + "|" + constraintName.ToLowerInvariant();
}
