namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// One segment of an HL7 v2 message. Fields are addressed by their HL7 position: field 1 of MSH is
/// the field separator itself, field 2 the encoding characters.
/// </summary>
public sealed class HL7v2Segment
{
    /// <summary>Index 0 holds the segment name; index n holds field n.</summary>
    private readonly List<string> _fields;

    private HL7v2Segment(List<string> fields) => _fields = fields;

    public string Name => _fields[0];

    /// <summary>The highest field position present.</summary>
    public int FieldCount => _fields.Count - 1;

    internal static HL7v2Segment Parse(string line, char fieldSeparator)
    {
        var parts = line.Split(fieldSeparator).ToList();
        // MSH-1 is the separator that the split consumed; put it back so positions line up.
        if (parts[0] == "MSH") parts.Insert(1, fieldSeparator.ToString());
        return new HL7v2Segment(parts);
    }

    /// <summary>The raw value of field <paramref name="position"/>; empty when absent.</summary>
    public string GetField(int position) =>
        position >= 1 && position < _fields.Count ? _fields[position] : string.Empty;

    /// <summary>Sets field <paramref name="position"/>, adding empty fields before it as needed.</summary>
    public void SetField(int position, string value)
    {
        if (position < 1) return;
        while (_fields.Count <= position) _fields.Add(string.Empty);
        _fields[position] = value;
    }

    /// <summary>The segment as one line, trailing empty fields dropped.</summary>
    public string ToString(char fieldSeparator)
    {
        var last = _fields.Count - 1;
        while (last > 0 && _fields[last].Length == 0) last--;
        if (Name == "MSH")
            return "MSH" + fieldSeparator + string.Join(fieldSeparator, _fields.Skip(2).Take(Math.Max(0, last - 1)));
        return string.Join(fieldSeparator, _fields.Take(last + 1));
    }
}
