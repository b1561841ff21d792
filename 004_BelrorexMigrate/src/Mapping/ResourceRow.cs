namespace Belrorex.Migrate.Mapping;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Represents a single row from a source provider.
/// </summary>
/// <param name="SourceView">Name of the source view.</param>
/// <param name="Columns">Raw column name to value mapping from the database result set.</param>
public sealed record ResourceRow(
    string SourceView,
    IReadOnlyDictionary<string, object> Columns)
{
    /// <summary>
    /// Gets a typed value from the row.
    /// Returns default for NULL database values, missing columns, or values that cannot be converted.
    /// </summary>
    /// <typeparam name="T">The expected type. Nullable types are supported.</typeparam>
    /// <param name="column">The column name. Matched exactly first, then case-insensitively.</param>
    /// <returns>The typed value, or default when the column is missing, NULL, or not convertible.</returns>
    public T? Get<T>(string column)
    {
        // DBNull is treated the same as a missing column.
        if (!TryGetRaw(column, out var raw) || raw == null || raw is DBNull)
            return default;

        var target = typeof(T);
        // Unwrapping Nullable lets int? convert through int, since Convert.ChangeType cannot
        // target a Nullable type.
        var underlying = Nullable.GetUnderlyingType(target) ?? target;

        if (underlying.IsInstanceOfType(raw))
            return (T)raw;

        try
        {
            if (underlying == typeof(string))
                return (T)(object)Convert.ToString(raw, CultureInfo.InvariantCulture)!;

            if (underlying == typeof(bool))
            {
                // Text "true"/"false" is tried before integer text, so "2" gives true, "0" false,
                // and unparseable text such as "yes" gives false rather than default.
                bool bval = raw switch
                {
                    bool b => b,
                    string s when bool.TryParse(s, out var pb) => pb,
                    string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pi) => pi != 0,
                    IConvertible conv => Convert.ToInt64(conv, CultureInfo.InvariantCulture) != 0,
                    _ => default
                };
                return (T)(object)bval;
            }

            // General path: only safe for types with meaningful IConvertible implementations.
            if (raw is IConvertible)
                return (T)Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            // Fall through to return default.
        }

        // Values that are neither the target type nor IConvertible end here.
        return default;
    }

    /// <summary>Returns true when the column exists and its value is not null or DBNull.</summary>
    public bool HasColumn(string column) =>
        TryGetRaw(column, out var raw) && raw != null && raw is not DBNull;

    private bool TryGetRaw(string column, out object? raw)
    {
        // Exact match is tried first; otherwise the first key equal ignoring case wins, so keys
        // differing only by case resolve by enumeration order.
        if (Columns.TryGetValue(column, out raw))
            return true;

        foreach (var kv in Columns)
        {
            if (string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                raw = kv.Value;
                return true;
            }
        }

        raw = null;
        return false;
    }
}
