/*
 * Serializes analytics results to UTF-8 CSV bytes: a fixed header row, then one invariant-culture
 * line per entry.
 */
using System.Text;

namespace Belrorex.Loft.Analytics;

public static class CsvExporter
{
    public static byte[] ExportTimeSeries(TimeSeriesResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("bucket,value");
        foreach (var row in result.DataPoints)
            sb.AppendLine(System.FormattableString.Invariant($"{row.Bucket:O},{row.Value}"));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static byte[] ExportFiltered(FilteredResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("interface_id,interface_name,messages_total,messages_passed,messages_failed,avg_processing_ms");
        foreach (var row in result.Rows)
            sb.AppendLine(System.FormattableString.Invariant($"{row.InterfaceId},{Escape(row.InterfaceName)},{row.MessagesTotal},{row.MessagesPassed},{row.MessagesFailed},{row.AvgProcessingMs}"));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Null yields an empty field; otherwise inner quotes are doubled and the value wrapped, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Escape(string? value) =>
        value is null ? "" : $"\"{value.Replace("\"", "\"\"")}\"";
}
