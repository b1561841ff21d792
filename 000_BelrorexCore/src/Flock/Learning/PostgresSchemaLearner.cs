using System.Globalization;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Npgsql;

namespace Belrorex.Flock.Learning;

/// <summary>
/// Learns a profile from a PostgreSQL database: reads up to a sample of rows from each table (every
/// value as text) and records per column the null share, distinct count, numeric range, longest text
/// and, for categorical columns, the values with their frequencies. A column counts as categorical
/// when it is no key, holds at most <see cref="MaxCategories"/> distinct values, and only values seen
/// in at least two rows are kept, so no value unique to one record is copied.
/// </summary>
public static class PostgresSchemaLearner
{
    /// <summary>The most distinct values a categorical column may have.</summary>
    public const int MaxCategories = 20;

    private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "smallint", "integer", "bigint", "numeric", "real", "double precision", "money",
    };

    /// <summary>Samples each table of <paramref name="schema"/> over <paramref name="connection"/> into a profile named <paramref name="name"/>.</summary>
    public static async Task<SchemaProfile> LearnAsync(NpgsqlConnection connection, DatabaseSchema schema, int sampleSize, string name, CancellationToken cancellationToken = default)
    {
        var tables = new List<TableProfile>();
        foreach (var table in schema.Tables)
        {
            var select = string.Join(", ", table.Columns.Select(c => SqlNames.Quote(c.Name) + "::text"));
            await using var command = new NpgsqlCommand($"SELECT {select} FROM {SqlNames.Table(table)} LIMIT @limit", connection);
            command.Parameters.AddWithValue("limit", sampleSize);

            var values = table.Columns.Select(_ => new List<string?>()).ToList();
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    for (var i = 0; i < values.Count; i++)
                        values[i].Add(reader.IsDBNull(i) ? null : reader.GetString(i));
                }
            }

            var rows = values.Count == 0 ? 0 : values[0].Count;
            var keyColumns = table.PrimaryKey.Concat(table.ForeignKeys.SelectMany(f => f.Columns)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            tables.Add(new TableProfile
            {
                Schema = table.Schema,
                Name = table.Name,
                SampledRows = rows,
                Columns = table.Columns.Select((c, i) => Profile(c, values[i], keyColumns.Contains(c.Name))).ToList(),
            });
        }

        return new SchemaProfile
        {
            Name = name,
            Database = schema.Database,
            Provider = schema.Provider,
            SampleSize = sampleSize,
            CreatedAtUtc = DateTime.UtcNow,
            Tables = tables,
        };
    }

    private static ColumnProfile Profile(ColumnSchema column, List<string?> sample, bool isKey)
    {
        var present = sample.Where(v => v is not null).Select(v => v!).ToList();
        var groups = present.GroupBy(v => v, StringComparer.Ordinal).ToList();

        IReadOnlyList<ValueFrequency> categories = [];
        if (!isKey && groups.Count is > 0 and <= MaxCategories)
        {
            categories = groups.Where(g => g.Count() >= 2)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new ValueFrequency(g.Key, g.Count())).ToList();
        }

        double? min = null, max = null;
        if (NumericTypes.Contains(column.DataType))
        {
            var numbers = present.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null)
                .Where(d => d is not null).Select(d => d!.Value).ToList();
            if (numbers.Count > 0)
            {
                min = numbers.Min();
                max = numbers.Max();
            }
        }

        return new ColumnProfile
        {
            Name = column.Name,
            DataType = column.DataType,
            NullFraction = sample.Count == 0 ? 0 : (double)(sample.Count - present.Count) / sample.Count,
            DistinctCount = groups.Count,
            Values = categories,
            Min = min,
            Max = max,
            MaxLength = present.Count == 0 ? null : present.Max(v => v.Length),
        };
    }
}
