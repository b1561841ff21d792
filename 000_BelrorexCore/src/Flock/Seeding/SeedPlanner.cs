using System.Globalization;
using Belrorex.Core;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Learning;
using Belrorex.Flock.Output;

namespace Belrorex.Flock.Seeding;

/// <summary>
/// Maps a synthetic population onto a set of tables. Rows per table follow the table's class: one a
/// patient for person tables (and for unclassed tables), one an encounter, diagnosis or lab result
/// for those. Foreign keys are filled from the parent rows of the same plan — the row of the same
/// encounter, else of the same patient, else one drawn from the seeded source — or, for a parent
/// the plan does not write, from the rows already there. Other columns take the population field
/// their name maps to, else a value from the learned profile, else one of their type. A table with
/// no primary key is left out (cleanup could not find its rows again), as is a lookup table that
/// already has rows. The same population, tables and target always give the same plan.
/// </summary>
public static class SeedPlanner
{
    /// <summary>How many rows an empty lookup table gets.</summary>
    public const int ReferenceRows = 10;

    public static Result<SeedPlan> Plan(IReadOnlyList<TableSchema> tables, SyntheticPopulation population, SchemaProfile? profile, SeedTargetState target)
    {
        var random = new Random(population.Seed);
        var runTag = population.Seed.ToString("x8", CultureInfo.InvariantCulture);
        var warnings = new List<string>();

        var ordered = TopologicalOrder(tables);
        if (ordered is null)
            return Result<SeedPlan>.Failure(Error.Create("SEED_PLAN_ERROR", "The tables' foreign keys form a cycle; no insert order exists."));

        var seeded = new HashSet<TableSchema>(ReferenceEqualityComparer.Instance);
        foreach (var table in ordered)
        {
            if (table.PrimaryKey.Count == 0)
                warnings.Add($"{table.QualifiedName} has no primary key and is not seeded (cleanup could not find its rows).");
            else if (table.Classification == TableClassifier.Reference && HasExistingRows(table, tables, target))
                warnings.Add($"{table.QualifiedName} is a lookup table with rows; its rows are referenced, not seeded.");
            else
                seeded.Add(table);
        }

        var planned = new List<PlannedTable>();
        foreach (var table in ordered.Where(seeded.Contains))
        {
            var result = PlanTable(table, planned, tables, population, profile, target, random, runTag);
            if (result.IsFailure)
                return Result<SeedPlan>.Failure(result.Error);
            planned.Add(result.Value);
        }

        return Result<SeedPlan>.Success(new SeedPlan(planned, warnings));
    }

    /// <summary>Checks each planned row's foreign keys against the plan's parent rows and the target's existing keys.</summary>
    public static IReadOnlyList<FkIntegrityCheck> CheckForeignKeys(SeedPlan plan, SeedTargetState target)
    {
        var checks = new List<FkIntegrityCheck>();
        foreach (var child in plan.Tables)
        {
            foreach (var fk in child.Table.ForeignKeys)
            {
                var indexes = fk.Columns.Select(c => IndexOf(child.Columns, c)).ToList();
                if (indexes.Any(i => i < 0))
                    continue;

                var parentIndex = plan.Tables.ToList().FindIndex(t => t.Table.IsTarget(fk));
                var parent = parentIndex < 0 ? null : plan.Tables[parentIndex];
                var existing = target.ExistingKeys.GetValueOrDefault(SeedTargetState.KeyOf(child.Table.QualifiedName, fk.ConstraintName)) ?? [];
                var violations = 0;
                foreach (var row in child.Rows)
                {
                    var values = indexes.Select(i => row.Values[i]).ToArray();
                    if (values.All(v => v is null))
                        continue;

                    var found = values.All(v => v is KeyRef k && k.Table == parentIndex)
                        || (parent is not null && parent.Rows.Any(p => Matches(fk.ReferencedColumns.Select(c => ValueOf(parent, p, c)).ToArray(), values)))
                        || existing.Any(e => Matches(e, values));
                    if (!found)
                        violations++;
                }

                checks.Add(new FkIntegrityCheck(fk.ConstraintName, child.Table.QualifiedName, fk.ReferencedTable, violations == 0, violations));
            }
        }

        return checks;
    }

    private static Result<PlannedTable> PlanTable(
        TableSchema table, List<PlannedTable> planned, IReadOnlyList<TableSchema> tables, SyntheticPopulation population,
        SchemaProfile? profile, SeedTargetState target, Random random, string runTag)
    {
        var tableProfile = profile?.FindTable(table.Schema, table.Name);
        var fkColumns = table.ForeignKeys.SelectMany(f => f.Columns).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var columns = table.Columns.Where(c => !c.IsGenerated && !c.IsIdentity
            && (fkColumns.Contains(c.Name) || table.PrimaryKey.Contains(c.Name, StringComparer.OrdinalIgnoreCase) || !c.HasDefault
                || PopulationColumnMap.Knows(table.Classification, c.Name) || HasLearnedValues(tableProfile, c.Name))).ToList();
        var plannedTable = new PlannedTable(table, columns.Select(c => c.Name).ToList());

        var foreignKeys = new List<(ForeignKeySchema Fk, int Parent, IReadOnlyList<object?[]> Existing)>();
        foreach (var fk in table.ForeignKeys)
        {
            var parent = planned.FindIndex(p => p.Table.IsTarget(fk));
            var existing = target.ExistingKeys.GetValueOrDefault(SeedTargetState.KeyOf(table.QualifiedName, fk.ConstraintName)) ?? [];
            if (table.IsTarget(fk) || (parent < 0 && existing.Count == 0) || (parent >= 0 && planned[parent].Rows.Count == 0))
            {
                if (fk.Columns.Any(c => table.FindColumn(c) is { IsNullable: false }))
                    return Result<PlannedTable>.Failure(Error.Create("SEED_PLAN_ERROR",
                        $"{table.QualifiedName}.{string.Join(",", fk.Columns)} must point at a row of {fk.ReferencedTable}, which has no rows and is not seeded."));
                parent = -1;
            }

            foreach (var referenced in fk.ReferencedColumns)
            {
                if (parent >= 0 && IndexOf(planned[parent].Columns, referenced) < 0)
                    planned[parent].Returned.Add(referenced);
            }

            foreignKeys.Add((fk, parent, parent >= 0 ? [] : existing));
        }

        var byEncounter = planned.Select(p => p.Rows.Select((r, i) => (r, i)).Where(x => x.r.Encounter is not null)
            .GroupBy(x => x.r.Encounter!.Value).ToDictionary(g => g.Key, g => g.First().i)).ToList();
        var byPatient = planned.Select(p => p.Rows.Select((r, i) => (r, i)).Where(x => x.r.Patient is not null)
            .GroupBy(x => x.r.Patient!.Value).ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList())).ToList();

        var sources = SourcesFor(table.Classification, population);
        var keyBase = target.IntegerKeyBase.GetValueOrDefault(table.QualifiedName.ToLowerInvariant());
        for (var row = 0; row < sources.Count; row++)
        {
            var source = sources[row];
            var values = new object?[columns.Count];
            for (var c = 0; c < columns.Count; c++)
                values[c] = ColumnValue(table, columns[c], source, row, tableProfile, keyBase, random, runTag, population.AsOf);

            foreach (var (fk, parent, existing) in foreignKeys)
            {
                object?[] key;
                if (parent >= 0)
                {
                    var parentTable = planned[parent];
                    var parentRow = ChooseParentRow(source, parentTable, byEncounter[parent], byPatient[parent], random);
                    key = fk.ReferencedColumns.Select(rc => IndexOf(parentTable.Columns, rc) is var i and >= 0
                        ? parentTable.Rows[parentRow].Values[i]
                        : new KeyRef(parent, parentRow, rc)).ToArray();
                }
                else
                {
                    key = existing.Count == 0 ? new object?[fk.Columns.Count] : existing[random.Next(existing.Count)];
                }

                for (var k = 0; k < fk.Columns.Count; k++)
                {
                    var index = IndexOf(plannedTable.Columns, fk.Columns[k]);
                    if (index >= 0)
                        values[index] = key[k];
                }
            }

            plannedTable.Rows.Add(new PlannedRow(values, source.PatientIndex, source.Encounter?.Id));
        }

        return Result<PlannedTable>.Success(plannedTable);
    }

    private static object? ColumnValue(TableSchema table, ColumnSchema column, RowSource source, int row, TableProfile? profile,
        long keyBase, Random random, string runTag, DateOnly asOf)
    {
        if (table.PrimaryKey.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (ColumnValues.IsInteger(column))
                return ColumnValues.TryCoerce(keyBase + row + 1, column, out var number) ? number : null;
            if (column.DataType == "uuid")
                return source.ItemId ?? PopulationGenerator.NextGuid(random);
            if (ColumnValues.IsText(column) && PopulationColumnMap.Value(table.Classification, column.Name, source) is string mapped)
                return mapped;
            return ColumnValues.TryCoerce((source.ItemId ?? PopulationGenerator.NextGuid(random)).ToString("N"), column, out var text) ? text : null;
        }

        var learned = profile?.Columns.FirstOrDefault(c => string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase));
        if (source.Patient is not null
            && ColumnValues.TryCoerce(PopulationColumnMap.Value(table.Classification, column.Name, source), column, out var value) && value is not null)
        {
            // A one-letter code (sex) is written in the learned vocabulary when one learned value starts with it ("F" → "female").
            if (value is string { Length: 1 } code && learned?.Values.FirstOrDefault(v => v.Value.StartsWith(code, StringComparison.OrdinalIgnoreCase)) is { } word
                && ColumnValues.TryCoerce(word.Value, column, out var spelled))
                return spelled;
            return value;
        }

        if (learned is not null)
        {
            if (column.IsNullable && learned.NullFraction > 0 && random.NextDouble() < learned.NullFraction)
                return null;
            if (learned.Values.Count > 0)
            {
                var roll = random.Next(learned.Values.Sum(v => v.Count));
                foreach (var frequency in learned.Values)
                {
                    roll -= frequency.Count;
                    if (roll < 0)
                        return ColumnValues.TryCoerce(frequency.Value, column, out var category) ? category : null;
                }
            }

            if (learned is { Min: { } min, Max: { } max })
            {
                var number = min + random.NextDouble() * (max - min);
                object drawn = ColumnValues.IsInteger(column) ? (object)(long)Math.Round(number) : Math.Round(number, 2);
                if (ColumnValues.TryCoerce(drawn, column, out var ranged))
                    return ranged;
            }
        }

        return ColumnValues.Make(column, random, row, runTag, asOf);
    }

    private static int ChooseParentRow(RowSource source, PlannedTable parent, Dictionary<Guid, int> byEncounter, Dictionary<int, List<int>> byPatient, Random random)
    {
        if (source.Encounter is not null && byEncounter.TryGetValue(source.Encounter.Id, out var encounterRow))
            return encounterRow;
        if (source.PatientIndex is { } patient && byPatient.TryGetValue(patient, out var patientRows))
            return patientRows[random.Next(patientRows.Count)];
        return random.Next(parent.Rows.Count);
    }

    private static List<RowSource> SourcesFor(string? classification, SyntheticPopulation population)
    {
        var patients = population.Patients.Select((p, i) => (p, i)).ToList();
        return classification switch
        {
            TableClassifier.Encounter => patients.SelectMany(x => x.p.Encounters.Select(e => new RowSource(x.i, x.p, e))).ToList(),
            TableClassifier.Diagnosis => patients.SelectMany(x => x.p.Encounters.SelectMany(e => e.Diagnoses.Select(d => new RowSource(x.i, x.p, e, Diagnosis: d)))).ToList(),
            TableClassifier.Lab => patients.SelectMany(x => x.p.Encounters.SelectMany(e => e.LabResults.Select(l => new RowSource(x.i, x.p, e, Lab: l)))).ToList(),
            TableClassifier.Reference => Enumerable.Range(0, ReferenceRows).Select(_ => new RowSource(null, null)).ToList(),
            _ => patients.Select(x => new RowSource(x.i, x.p)).ToList(),
        };
    }

    private static bool HasExistingRows(TableSchema table, IReadOnlyList<TableSchema> tables, SeedTargetState target) =>
        tables.SelectMany(t => t.ForeignKeys.Where(table.IsTarget).Select(f => SeedTargetState.KeyOf(t.QualifiedName, f.ConstraintName)))
            .Any(key => target.ExistingKeys.TryGetValue(key, out var rows) && rows.Count > 0);

    private static bool HasLearnedValues(TableProfile? profile, string column) =>
        profile?.Columns.FirstOrDefault(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)) is { } c
        && (c.Values.Count > 0 || c.Min is not null);

    /// <summary>Parents before children; null when the foreign keys among the tables form a cycle (a table pointing at itself does not count).</summary>
    private static List<TableSchema>? TopologicalOrder(IReadOnlyList<TableSchema> tables)
    {
        var ordered = new List<TableSchema>();
        var remaining = tables.ToList();
        while (remaining.Count > 0)
        {
            var ready = remaining.FirstOrDefault(t => t.ForeignKeys.All(fk =>
                t.IsTarget(fk) || !remaining.Any(r => !ReferenceEquals(r, t) && r.IsTarget(fk))));
            if (ready is null)
                return null;
            ordered.Add(ready);
            remaining.Remove(ready);
        }

        return ordered;
    }

    private static object? ValueOf(PlannedTable table, PlannedRow row, string column) =>
        IndexOf(table.Columns, column) is var i and >= 0 ? row.Values[i] : null;

    private static bool Matches(object?[] left, object?[] right) =>
        left.Length == right.Length && left.Zip(right).All(p => Equals(p.First, p.Second) && p.First is not null);

    private static int IndexOf(IReadOnlyList<string> columns, string column)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (string.Equals(columns[i], column, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
