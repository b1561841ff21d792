namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// An HL7 v2 message split into segments and fields, with the encoding characters its MSH
/// declares. Segments may end in CR, LF or CRLF; <see cref="ToString"/> writes CR.
/// </summary>
public sealed class HL7v2Message
{
    private HL7v2Message(char fieldSeparator, string encodingCharacters, List<HL7v2Segment> segments)
    {
        FieldSeparator = fieldSeparator;
        ComponentSeparator = encodingCharacters.Length > 0 ? encodingCharacters[0] : '^';
        RepetitionSeparator = encodingCharacters.Length > 1 ? encodingCharacters[1] : '~';
        SubcomponentSeparator = encodingCharacters.Length > 3 ? encodingCharacters[3] : '&';
        Segments = segments;
    }

    public char FieldSeparator { get; }

    public char ComponentSeparator { get; }

    public char RepetitionSeparator { get; }

    public char SubcomponentSeparator { get; }

    public List<HL7v2Segment> Segments { get; }

    /// <summary>MSH-9 as <c>TYPE^TRIGGER</c> (the structure component left out), or null.</summary>
    public string? MessageType
    {
        get
        {
            var msh9 = GetSegment("MSH")?.GetField(9);
            if (string.IsNullOrEmpty(msh9)) return null;
            var parts = msh9.Split(ComponentSeparator);
            return parts.Length > 1 && parts[1].Length > 0 ? $"{parts[0]}^{parts[1]}" : parts[0];
        }
    }

    /// <summary>MSH-9 in full, with its structure component when sent.</summary>
    public string? MessageTypeField => GetSegment("MSH")?.GetField(9);

    /// <summary>MSH-12's first component, e.g. <c>2.5.1</c>, or null.</summary>
    public string? Version
    {
        get
        {
            var msh12 = GetSegment("MSH")?.GetField(12);
            return string.IsNullOrEmpty(msh12) ? null : msh12.Split(ComponentSeparator)[0];
        }
    }

    /// <summary>Parses <paramref name="text"/>; it must begin with an MSH segment.</summary>
    /// <exception cref="FormatException">The text is not an HL7 v2 message.</exception>
    public static HL7v2Message Parse(string text)
    {
        return TryParse(text, out var message, out var error) ? message! : throw new FormatException(error);
    }

    /// <summary>Parses <paramref name="text"/>; on failure <paramref name="error"/> says why.</summary>
    public static bool TryParse(string? text, out HL7v2Message? message, out string? error)
    {
        message = null;
        var lines = (text ?? string.Empty).Trim()
            .Split(["\r\n", "\r", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim('\u000b', '\u001c'))
            .Where(l => l.Trim().Length > 0)
            .ToList();

        if (lines.Count == 0 || !lines[0].StartsWith("MSH", StringComparison.Ordinal) || lines[0].Length < 8)
        {
            error = "The message does not begin with an MSH segment.";
            return false;
        }

        var fieldSeparator = lines[0][3];
        var headerParts = lines[0].Split(fieldSeparator);
        var encoding = headerParts.Length > 1 ? headerParts[1] : "^~\\&";
        if (encoding.Length < 2)
        {
            error = "MSH-2 does not hold the encoding characters.";
            return false;
        }

        var segments = lines.Select(l => HL7v2Segment.Parse(l, fieldSeparator)).ToList();
        message = new HL7v2Message(fieldSeparator, encoding, segments);
        error = null;
        return true;
    }

    /// <summary>The first segment named <paramref name="name"/>, or null.</summary>
    public HL7v2Segment? GetSegment(string name) =>
        Segments.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));

    /// <summary>Every segment named <paramref name="name"/>, in order.</summary>
    public IEnumerable<HL7v2Segment> GetSegments(string name) =>
        Segments.Where(s => string.Equals(s.Name, name, StringComparison.Ordinal));

    /// <summary>Splits a field into its repetitions.</summary>
    public string[] Repetitions(string field) => field.Split(RepetitionSeparator);

    /// <summary>Splits one repetition into its components.</summary>
    public string[] Components(string repetition) => repetition.Split(ComponentSeparator);

    /// <summary>The value at a path (<c>PID.5</c>, <c>PID-5.1</c>, <c>MSH.9.2</c>) in the first matching segment; empty when absent.</summary>
    public string GetValue(string path)
    {
        if (!HL7FieldPath.TryParse(path, out var parsed)) return string.Empty;
        var field = GetSegment(parsed.Segment)?.GetField(parsed.Field) ?? string.Empty;
        if (parsed.Component is not { } component) return field;
        var parts = Components(Repetitions(field)[0]);
        return component <= parts.Length ? parts[component - 1] : string.Empty;
    }

    /// <summary>
    /// Sets the value at a path in every segment of that name; a path to a segment the message
    /// lacks changes nothing.
    /// </summary>
    public void SetValue(string path, string value)
    {
        if (!HL7FieldPath.TryParse(path, out var parsed)) return;
        foreach (var segment in GetSegments(parsed.Segment))
        {
            if (parsed.Component is not { } component)
            {
                segment.SetField(parsed.Field, value);
                continue;
            }

            var parts = Components(Repetitions(segment.GetField(parsed.Field))[0]).ToList();
            while (parts.Count < component) parts.Add(string.Empty);
            parts[component - 1] = value;
            segment.SetField(parsed.Field, string.Join(ComponentSeparator, parts).TrimEnd(ComponentSeparator));
        }
    }

    /// <summary>The message with CR segment terminators.</summary>
    public override string ToString() => string.Join('\r', Segments.Select(s => s.ToString(FieldSeparator)));
}
