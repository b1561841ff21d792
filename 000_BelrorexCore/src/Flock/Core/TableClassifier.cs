using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>
/// Names what each table holds, from its name and its place among the foreign keys. The seed
/// planner maps the synthetic population onto tables by these classes.
/// </summary>
public static class TableClassifier
{
    /// <summary>People: one row a patient.</summary>
    public const string Person = "person";

    /// <summary>Visits: one row an encounter.</summary>
    public const string Encounter = "encounter";

    /// <summary>Diagnoses: one row a coded condition.</summary>
    public const string Diagnosis = "diagnosis";

    /// <summary>Lab results and observations: one row a result.</summary>
    public const string Lab = "lab";

    /// <summary>Lookup tables other tables point at; their existing rows are referenced, not seeded.</summary>
    public const string Reference = "reference";

    /// <summary>Any other table.</summary>
    public const string Entity = "entity";

    private static readonly (string Class, string[] Words)[] NameRules =
    [
        (Diagnosis, ["diagnos", "condition", "problem", "icd"]),
        (Lab, ["lab", "observation", "result", "vital"]),
        (Encounter, ["encounter", "visit", "admission", "appointment"]),
        (Person, ["patient", "person", "people", "member", "customer", "client", "subscriber", "beneficiar"]),
    ];

    /// <summary>The schema with every table's <see cref="TableSchema.Classification"/> set.</summary>
    public static DatabaseSchema Classify(DatabaseSchema schema) => schema with
    {
        Tables = schema.Tables.Select(t => t with { Classification = Classify(t, schema.Tables) }).ToList(),
    };

    private static string Classify(TableSchema table, IReadOnlyList<TableSchema> all)
    {
        var name = table.Name.ToLowerInvariant();
        foreach (var (cls, words) in NameRules)
        {
            if (words.Any(name.Contains))
                return cls;
        }

        var referenced = all.Any(t => !ReferenceEquals(t, table) && t.ForeignKeys.Any(table.IsTarget));
        return referenced && table.ForeignKeys.Count == 0 ? Reference : Entity;
    }
}
