using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Correlation;

/// <summary>
/// Default <see cref="ICorrelationKeyExtractor"/>. Resolves each locator of a <see cref="CorrelationKeySpec"/>
/// against an ingested message's raw content (HL7 paths) or metadata map (metadata keys).
/// </summary>
public sealed class CorrelationKeyExtractor : ICorrelationKeyExtractor
{
    /// <summary>
    /// The spec's Primary locator fills ControlId; additional keys that resolve to nothing are
    /// dropped, and the map stays null when none resolve.
    /// </summary>
    public CorrelationKey Extract(IngestedMessage message, Guid messageId, CorrelationKeySpec spec)
    {
        var primary = Resolve(message, spec.Primary);
        var patient = Resolve(message, spec.Patient);
        var account = Resolve(message, spec.Account);

        Dictionary<string, string>? additional = null;
        foreach (var (name, locator) in spec.Additional)
        {
            var value = Resolve(message, locator);
            if (value is null)
                continue;
            additional ??= new Dictionary<string, string>(StringComparer.Ordinal);
            additional[name] = value;
        }

        return new CorrelationKey
        {
            MessageId = messageId,
            PatientId = patient,
            AccountNumber = account,
            ControlId = primary,
            AdditionalKeys = additional
        };
    }

    private static string? Resolve(IngestedMessage message, CorrelationKeyLocator? locator)
    {
        if (locator is null)
            return null;

        // Literal locators return their own text trimmed; an unknown locator kind resolves to null
        // instead of throwing.
        return locator.Value.Kind switch
        {
            CorrelationKeyLocatorKind.Hl7Path => ResolveHl7Path(message.RawContent, locator.Value.Value),
            CorrelationKeyLocatorKind.MetadataKey => ResolveMetadata(message.Metadata, locator.Value.Value),
            CorrelationKeyLocatorKind.Literal => NullIfEmpty(locator.Value.Value),
            _ => null
        };
    }

    private static string? ResolveMetadata(IReadOnlyDictionary<string, string> metadata, string key)
    {
        // Lookup uses the dictionary's own comparer; blank values are reported as null, the same
        // as missing keys.
        return metadata.TryGetValue(key, out var value) ? NullIfEmpty(value) : null;
    }

    /// <summary>
    /// Resolves a dotted HL7 path (e.g., <c>PID.3.1</c>, <c>MSH.10</c>) against a single-line or
    /// multi-line HL7 v2 message. Returns <c>null</c> when the path cannot be resolved.
    /// <para>
    /// Notes:
    /// <list type="bullet">
    /// <item><description>Segment matching is exact on the 3-character segment name and is case-sensitive (HL7 segments are uppercase by convention).</description></item>
    /// <item><description><c>MSH</c> field numbering is special: <c>MSH.1</c> refers to the field separator and <c>MSH.2</c> to the encoding characters, with the rest shifted by one.</description></item>
    /// <item><description>Sub-component capture (e.g., <c>PID.3.1.4</c>) restricts to a single numeric index; repeating-field and fan-out indexes are not supported.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    private static string? ResolveHl7Path(string content, string path)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(path))
            return null;

        var parts = path.Split('.');
        if (parts.Length == 0)
            return null;

        string segmentName = parts[0];
        if (segmentName.Length != 3)
            return null;

        // Both CR and LF are separators and empty entries are dropped, so CRLF, CR-only and
        // LF-only messages all split into segments.
        var lines = content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // The first matching segment wins; later occurrences of the same segment type are never
        // read.
        var segment = lines.FirstOrDefault(l =>
            l.Length >= 3 &&
            l[0] == segmentName[0] &&
            l[1] == segmentName[1] &&
            l[2] == segmentName[2]);

        if (segment is null)
            return null;

        var fields = segment.Split('|');
        if (parts.Length < 2)
            return null;

        if (!int.TryParse(parts[1], out var fieldNumber) || fieldNumber < 1)
            return null;

        // Special-case MSH: MSH|^~\&|... - field 1 is the separator, field 2 is encoding chars.
        // Field index 0 in the split array is the segment name itself ("MSH"), so MSH.n
        // lives at split index n - 1, with the encoding chars at 1.
        if (segmentName.Equals("MSH", StringComparison.Ordinal) && fieldNumber == 1)
        {
            return "|";
        }

        // For MSH, splitting on '|' consumes the separator itself, so MSH.2 sits at index 1 and
        // MSH.n at n - 1; other segments keep field n at index n.
        int fieldIndex = segmentName.Equals("MSH", StringComparison.Ordinal) ? fieldNumber - 1 : fieldNumber;
        if (fieldIndex < 0 || fieldIndex >= fields.Length)
            return null;

        var fieldValue = fields[fieldIndex];
        if (string.IsNullOrEmpty(fieldValue))
            return null;

        // Repetitions are ~; take the first repetition to avoid introducing a multi-occurrence model.
        var repetition = fieldValue.Split('~')[0];

        // Component and sub-component numbers are 1-based; zero, negative or non-numeric parts
        // make the whole path unresolved.
        if (parts.Length >= 3)
        {
            if (!int.TryParse(parts[2], out var componentNumber) || componentNumber < 1)
                return null;

            var components = repetition.Split('^');
            if (componentNumber - 1 >= components.Length)
                return null;

            string component = components[componentNumber - 1];

            if (parts.Length >= 4)
            {
                if (!int.TryParse(parts[3], out var subComponentNumber) || subComponentNumber < 1)
                    return null;

                var subComponents = component.Split('&');
                if (subComponentNumber - 1 >= subComponents.Length)
                    return null;

                // Any path parts after the fourth are ignored.
                return NullIfEmpty(subComponents[subComponentNumber - 1]);
            }

            return NullIfEmpty(component);
        }

        return NullIfEmpty(repetition);
    }

    private static string? NullIfEmpty(string? value)
    {
        // Whitespace-only values count as absent, and returned values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
