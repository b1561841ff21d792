namespace Belrorex.Loft.Acceptance;

/// <summary>
/// The delimiter-level reading the acceptance detectors share: find a segment, take a field,
/// take a component. Indexing is by split position, so for HL7 v2 the segment id is 0 and,
/// because the field separator itself is MSH-1, MSH-n sits at n - 1. Blank values read as null.
/// </summary>
public sealed class AcceptanceParsing
{
    private static readonly char[] SegmentTerminators = ['\r', '\n'];

    /// <summary>
    /// The fields of the first segment whose id is <paramref name="segmentId"/>, split on
    /// <paramref name="fieldSeparator"/>; null when no such segment is present.
    /// </summary>
    public string[]? Segment(string content, string segmentId, char fieldSeparator)
    {
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        foreach (var line in content.Split(SegmentTerminators, StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = line.Trim();
            if (segment.Length > segmentId.Length &&
                segment.StartsWith(segmentId, StringComparison.Ordinal) &&
                segment[segmentId.Length] == fieldSeparator)
            {
                return segment.Split(fieldSeparator);
            }

            if (string.Equals(segment, segmentId, StringComparison.Ordinal))
            {
                return [segment];
            }
        }

        return null;
    }

    /// <summary>The trimmed field at <paramref name="index"/>, or null when absent or blank.</summary>
    public string? Field(string[]? fields, int index)
    {
        if (fields is null || index < 0 || index >= fields.Length)
        {
            return null;
        }

        var value = fields[index].Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>The trimmed component at <paramref name="index"/> of a field, or null when absent or blank.</summary>
    public string? Component(string? field, char separator, int index)
    {
        if (field is null)
        {
            return null;
        }

        return Field(field.Split(separator), index);
    }
}
