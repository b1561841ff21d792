namespace Belrorex.Loft.Acceptance;

/// <summary>
<<<<<<< HEAD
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
=======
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
>>>>>>> h-loft-core
            }
        }

        return null;
    }

<<<<<<< HEAD
    /// <summary>The trimmed field at <paramref name="index"/>, or null when absent or blank.</summary>
    public string? Field(string[]? fields, int index)
    {
        if (fields is null || index < 0 || index >= fields.Length)
        {
            return null;
        }
=======
    /// <summary>
    /// The field at <paramref name="index"/>, trimmed; null when the segment is null, the index is
    /// out of range or the field is blank.
    /// </summary>
    public string? Field(string[]? fields, int index)
    {
        if (fields is null || index < 0 || index >= fields.Length)
            return null;
>>>>>>> h-loft-core

        var value = fields[index].Trim();
        return value.Length == 0 ? null : value;
    }

<<<<<<< HEAD
    /// <summary>The trimmed component at <paramref name="index"/> of a field, or null when absent or blank.</summary>
    public string? Component(string? field, char separator, int index)
    {
        if (field is null)
        {
            return null;
        }

        return Field(field.Split(separator), index);
=======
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
>>>>>>> h-loft-core
    }
}
