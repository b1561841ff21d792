using System.Globalization;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Generation;

namespace Belrorex.Flock.Seeding;

/// <summary>
/// Turns values into what a column of a given PostgreSQL type takes, makes a value for a column the
/// population has nothing for, and writes values as SQL literals for a dry run.
/// </summary>
public static class ColumnValues
{
    private static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "text", "character varying", "character", "citext", "name",
    };

    /// <summary>Whether the column holds text, so a string value goes in as it is.</summary>
    public static bool IsText(ColumnSchema column) => TextTypes.Contains(column.DataType);

    /// <summary>Whether the column holds whole numbers.</summary>
    public static bool IsInteger(ColumnSchema column) => column.DataType is "smallint" or "integer" or "bigint";

    /// <summary>
    /// <paramref name="value"/> as the CLR type the column's data type takes (text cut to the
    /// column's length), or null when it cannot be converted. Values of other types stay text,
    /// which the database converts itself.
    /// </summary>
    public static bool TryCoerce(object? value, ColumnSchema column, out object? result)
    {
        result = null;
        if (value is null)
            return true;

        try
        {
            var text = value switch
            {
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty,
            };

            result = column.DataType switch
            {
                "smallint" => value is string ? short.Parse(text, CultureInfo.InvariantCulture) : Convert.ToInt16(value, CultureInfo.InvariantCulture),
                "integer" => value is string ? int.Parse(text, CultureInfo.InvariantCulture) : Convert.ToInt32(value, CultureInfo.InvariantCulture),
                "bigint" => value is string ? long.Parse(text, CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture),
                "numeric" or "money" => value is string ? decimal.Parse(text, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture),
                "real" => value is string ? float.Parse(text, CultureInfo.InvariantCulture) : Convert.ToSingle(value, CultureInfo.InvariantCulture),
                "double precision" => value is string ? double.Parse(text, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture),
                "boolean" => value is bool b ? b : bool.Parse(text),
                "date" => value switch
                {
                    DateOnly d => d,
                    DateTime t => DateOnly.FromDateTime(t),
                    _ => DateOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture)),
                },
                "timestamp without time zone" => DateTime.SpecifyKind(ToDateTime(value, text), DateTimeKind.Unspecified),
                "timestamp with time zone" => DateTime.SpecifyKind(ToDateTime(value, text), DateTimeKind.Utc),
                "uuid" => value is Guid g ? g : Guid.Parse(text),
                _ when IsText(column) => column.MaxLength is { } max && text.Length > max ? text[..max] : text,
                _ => text,
            };
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>A value of the column's type for a column nothing else fills; <paramref name="row"/> and <paramref name="runTag"/> keep text unique.</summary>
    public static object? Make(ColumnSchema column, Random random, int row, string runTag, DateOnly asOf)
    {
        object? value = column.DataType switch
        {
            "smallint" => (short)random.Next(1, 100),
            "integer" or "bigint" => random.Next(1, 10_000),
            "numeric" or "money" or "real" or "double precision" => Math.Round((decimal)(random.NextDouble() * 1000), 2),
            "boolean" => random.Next(2) == 0,
            "date" => asOf.AddDays(-random.Next(0, 3 * 365)),
            "timestamp without time zone" or "timestamp with time zone" => asOf.AddDays(-random.Next(0, 3 * 365)).ToDateTime(new TimeOnly(random.Next(0, 24), random.Next(0, 60))),
            "time without time zone" => new TimeOnly(random.Next(0, 24), random.Next(0, 60)).ToString("HH:mm", CultureInfo.InvariantCulture),
            "uuid" => PopulationGenerator.NextGuid(random),
            "json" or "jsonb" => "{}",
            _ when IsText(column) => $"{column.Name}-{row + 1}-{runTag}",
            _ => null,
        };
        return TryCoerce(value, column, out var coerced) ? coerced : null;
    }

    /// <summary>The value as a PostgreSQL literal; a <see cref="KeyRef"/> prints as <c>:table[row].column</c>.</summary>
    public static string Literal(object? value, IReadOnlyList<PlannedTable> tables) => value switch
    {
        null => "NULL",
        KeyRef k => $":{tables[k.Table].Table.Name}[{k.Row + 1}].{k.Column}",
        bool b => b ? "TRUE" : "FALSE",
        short or int or long or decimal or float or double => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
        DateOnly d => $"'{d:yyyy-MM-dd}'",
        DateTime t => $"'{t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}'",
        _ => "'" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''") + "'",
    };

    private static DateTime ToDateTime(object value, string text) => value switch
    {
        DateTime t => t,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        _ => DateTime.Parse(text, CultureInfo.InvariantCulture),
    };
}
