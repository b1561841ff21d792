namespace Belrorex.Loft.Healing.Rules;

/// <summary>
/// Shared HL7 message manipulation utilities used by healing rules.
/// Works with raw HL7 message strings using pipe/caret delimiters.
/// </summary>
public static class HL7MessageManipulator
{
    /// <summary>
    /// Only carriage return splits segments; a message using newlines stays one segment.
    /// </summary>
    private const char SegmentDelimiter = '\r';
    private const char FieldDelimiter = '|';
    private const char ComponentDelimiter = '^';

    /// <summary>
    /// Splits an HL7 message into segments by carriage return.
    /// </summary>
    public static string[] SplitSegments(string message)
    {
        // Empty entries are removed, so blank lines and a trailing CR vanish on rejoin.
        return message.Split(SegmentDelimiter, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Joins segments back into an HL7 message with carriage return delimiters.
    /// </summary>
    public static string JoinSegments(string[] segments)
    {
        return string.Join(SegmentDelimiter, segments);
    }

    /// <summary>
    /// Gets a field value by path, e.g. "PID.8" or "MSH.9" or "PID.11.4".
    /// </summary>
    /// <param name="message">The raw HL7 message</param>
    /// <param name="fieldPath">Field path in SEGMENT.FIELD[.COMPONENT] format (1-indexed, after segment name)</param>
    /// <returns>Field value, or null if the field does not exist</returns>
    public static string? GetField(string message, string fieldPath)
    {
        var (segmentName, fieldIndex, componentIndex) = ParseFieldPath(fieldPath);

        var segments = SplitSegments(message);
        // Only the first matching segment is read; repeated segments after it are ignored.
        var targetSegment = Array.Find(segments, s => s.StartsWith(segmentName + FieldDelimiter, StringComparison.Ordinal)
            || (s.Length >= 3 && s[..3] == segmentName && segmentName == "MSH"));

        if (targetSegment is null)
            return null;

        var fields = targetSegment.Split(FieldDelimiter);

        // The field number indexes the pipe-split array directly, so for PID.3 index 0 is the
        // segment name; MSH is shifted by one because MSH-1 is the field separator itself.
        var effectiveIndex = segmentName == "MSH" ? fieldIndex - 1 : fieldIndex;

        if (effectiveIndex < 0 || effectiveIndex >= fields.Length)
            return null;

        var field = fields[effectiveIndex];

        // With no component given, the whole field is returned, carets included.
        if (componentIndex < 0)
            return field;

        // Split on component delimiter
        var components = field.Split(ComponentDelimiter);
        if (componentIndex >= components.Length)
            return null;

        return components[componentIndex];
    }

    /// <summary>
    /// Sets a field value by path within a raw HL7 message string.
    /// </summary>
    public static string SetField(string message, string fieldPath, string value)
    {
        var (segmentName, fieldIndex, componentIndex) = ParseFieldPath(fieldPath);

        var segments = SplitSegments(message);

        // MSH-1 is the field separator itself, so MSH field numbers sit one before the split index.
        if (segmentName == "MSH" && fieldIndex > 0)
            fieldIndex--;

        for (var i = 0; i < segments.Length; i++)
        {
            if (segments[i].StartsWith(segmentName + FieldDelimiter, StringComparison.Ordinal)
                || (segments[i].Length >= 3 && segments[i][..3] == segmentName && segmentName == "MSH"))
            {
                var fields = segments[i].Split(FieldDelimiter);

                // A missing field is padded with empty fields so the set always lands, e.g. PID.8
                // on a 5-field PID adds fields 5 to 8.
                if (fieldIndex >= fields.Length)
                {
                    // Expand array if needed
                    var expanded = new string[fieldIndex + 1];
                    Array.Copy(fields, expanded, fields.Length);
                    for (var j = fields.Length; j < expanded.Length; j++)
                        expanded[j] = string.Empty;
                    fields = expanded;
                }

                if (componentIndex >= 0)
                {
                    var components = fields[fieldIndex].Split(ComponentDelimiter);
                    // Components are padded the same way, keeping the carets needed for the
                    // position.
                    if (componentIndex >= components.Length)
                    {
                        var expanded = new string[componentIndex + 1];
                        Array.Copy(components, expanded, components.Length);
                        for (var j = components.Length; j < expanded.Length; j++)
                            expanded[j] = string.Empty;
                        components = expanded;
                    }
                    components[componentIndex] = value;
                    fields[fieldIndex] = string.Join(ComponentDelimiter, components);
                }
                else
                {
                    fields[fieldIndex] = value;
                }

                segments[i] = string.Join(FieldDelimiter, fields);
                // Only the first matching segment is changed; a missing segment leaves the message
                // unchanged but normalised by the split.
                break;
            }
        }

        return JoinSegments(segments);
    }

    /// <summary>
    /// Gets the segment order (list of segment names) for a message.
    /// </summary>
    public static string[] GetSegmentOrder(string message)
    {
        var segments = SplitSegments(message);
        var order = new string[segments.Length];
        for (var i = 0; i < segments.Length; i++)
        {
            var pipeIndex = segments[i].IndexOf(FieldDelimiter);
            // A segment without a pipe takes its name from at most the first three characters.
            order[i] = pipeIndex > 0 ? segments[i][..pipeIndex] : segments[i][..Math.Min(3, segments[i].Length)];
        }
        return order;
    }

    private static (string segmentName, int fieldIndex, int componentIndex) ParseFieldPath(string fieldPath)
    {
        var parts = fieldPath.Split('.');
        var segmentName = parts[0];
        // A bare segment name means field 0, the segment name itself.
        var fieldIndex = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        // Components are 1-based in the path but 0-based internally, e.g. "PID.11.4" reads
        // component index 3; int.Parse throws on non-numeric parts.
        var componentIndex = parts.Length > 2 ? int.Parse(parts[2]) - 1 : -1; // Convert to 0-indexed
        return (segmentName, fieldIndex, componentIndex);
    }
}
