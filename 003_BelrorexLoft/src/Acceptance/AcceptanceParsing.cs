namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Small delimiter-based readers shared by the acceptance detectors. A segment is split on its
/// field separator as it stands, so index 0 is the segment id; for an HL7 MSH segment the field
/// separator itself is MSH-1, which puts MSH-3 at index 2 and MSH-9 at index 8.
/// </summary>
public sealed class AcceptanceParsing
{
    private static readonly char[] LineBreaks = ['\r', '\n'];

    /// <summary>
    /// Fields of the first segment whose id is <paramref name="segmentId"/>, or null when the
    /// content has no such segment. Segments are separated by CR and/or LF.
    /// </summary>
    public string[]? Segment(string content, string segmentId, char separator)
    {
        if (string.IsNullOrEmpty(content))
            return null;

        foreach (var line in content.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = line.Trim();
            if (segment.Length > segmentId.Length
                && segment.StartsWith(segmentId, StringComparison.Ordinal)
                && segment[segmentId.Length] == separator)
            {
                return segment.Split(separator);
            }
        }

        return null;
    }

    /// <summary>
    /// The field at <paramref name="index"/>, trimmed; null when the segment is null, the index is
    /// out of range or the field is blank.
    /// </summary>
    public string? Field(string[]? fields, int index)
    {
        if (fields is null || index < 0 || index >= fields.Length)
            return null;

        var value = fields[index].Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// The component at <paramref name="index"/> of <paramref name="field"/>, trimmed; null when
    /// the field is null, the index is out of range or the component is blank.
    /// </summary>
    public string? Component(string? field, char separator, int index)
    {
        if (field is null || index < 0)
            return null;

        var components = field.Split(separator);
        if (index >= components.Length)
            return null;

        var value = components[index].Trim();
        return value.Length == 0 ? null : value;
    }
}
