/*
 * Turns the current row of a stored-alert query into a LoftAlert by column position: columns 0–7
 * are always read, and columns 8–10 only when the row has that many fields.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Maps SQLite <c>SELECT</c> rows of stored alerts into <see cref="LoftAlert"/>.
/// </summary>
internal static class SqliteLoftAlertRowMapper
{
    /// <summary>
    /// Columns 0, 1, 4, 5 and 6 are read without null checks, so the query must return values
    /// there.
    /// </summary>
    public static LoftAlert Map(SqliteDataReader reader)
    {
        var detailsJson = reader.IsDBNull(7) ? null : reader.GetString(7);
        // A null or empty column 7 gives an empty list, and JSON text "null" also ends up as an
        // empty list through the ?? fallback.
        List<string> details = string.IsNullOrEmpty(detailsJson)
            ? []
            : JsonSerializer.Deserialize<List<string>>(detailsJson) ?? [];

        // The FieldCount check lets a row of only 8 columns still map, with structured details
        // left null.
        var structuredJson = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetString(10) : null;
        var structured = !string.IsNullOrEmpty(structuredJson)
            ? JsonSerializer.Deserialize<AlertStructuredDetails?>(structuredJson)
            : null;

        // RoundtripKind keeps the stored timestamp's UTC or local kind, and a null file path
        // becomes an empty string.
        return new LoftAlert
        {
            Timestamp = DateTime.Parse(
                reader.GetString(0),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind),
            Severity = reader.GetString(1),
            FilePath = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            MessageType = reader.IsDBNull(3) ? null : reader.GetString(3),
            Summary = reader.GetString(4),
            ErrorCount = reader.GetInt32(5),
            WarningCount = reader.GetInt32(6),
            Details = details,
            AlertKind = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetString(8) : null,
            InterfaceId = reader.FieldCount > 9 && !reader.IsDBNull(9) ? reader.GetString(9) : null,
            StructuredDetails = structured
        };
    }
}
