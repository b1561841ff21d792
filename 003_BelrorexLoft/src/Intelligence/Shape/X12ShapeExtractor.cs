namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Extracts the comparable shape of an ANSI X12 EDI message (837/835/270/271
/// and the reference SNIP samples) — paths, delimiters, element presence.
/// </summary>
/// <remarks>
/// notes/shape_extraction.md §5 station 4. Walks only: no syntax gate
/// against the 005010 implementation guides, so a truncated sample
/// degrades to a shorter shape rather than to nothing — the
/// NormalizeForComparison "walk, never gate" default, not the comparator
/// Barricade.
///
/// The bundled corpus materializes as one unsegmented batch line (spec
/// §5 station 1, §8.3, §17.1), so real segment boundaries hide inside the
/// element values of the line. Segments are still split on the declared
/// terminator only: splitting a line by those literals would mint phantom
/// containers the first time a line happened to begin with an ISA string,
/// which the loft cannot yet tell from a batch envelope. A defective
/// producer therefore shades one tier, onto a component value — the same
/// shape as HL7v2's OBX.2 slot (notes/shape_extraction.md §11.2) and,
/// like it, invisible until the loft lands raw samples: one tier shades the
/// profile's anchoring spine of such samples, not their later depth.
/// </remarks>
internal sealed class X12ShapeExtractor : IMessageShapeExtractor
{
    /// <summary>The <c>MessageStandard</c> value this extractor answers to;
    /// the same normalized label <see cref="Flow.MessageClassResolver"/>
    /// reports.</summary>
    public const string StandardLabel = "X12";

    // Used only when the input carries no parseable envelope at all.
    private const char DefaultElementSeparator = '*';
    private const char DefaultComponentSeparator = ':';
    private const char DefaultSegmentTerminator = '~';

    // ISA is a fixed-width segment whose last three bytes declare the
    // delimiters themselves.
    private const int IsaComponentSeparatorOffset = 104;

    // Segments that appear in every interchange with per-file tracking
    // values (control numbers, dates, times) that carry no shape
    // information — §3.2 leaf-explosion guard.
    private static readonly HashSet<string> SkipPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "ISA.09", "ISA.10", "ISA.13", "GS.04", "GS.05", "GS.06", "ST.02",
        "BHT.04", "BHT.05",
    };

    /// <summary>Normalizes every leaf value before it can reach the
    /// accumulator as raw material.</summary>
    private readonly ShapeValueNormalizer _normalizer;

    /// <inheritdoc />
    public string Standard => StandardLabel;

    /// <summary>Constructed by <see cref="MessageShapeExtractorRegistry"/>;
    /// the normalizer is injectable so tests can drive it directly.</summary>
    public X12ShapeExtractor(ShapeValueNormalizer? normalizer = null)
    {
        _normalizer = normalizer ?? new ShapeValueNormalizer();
    }

    /// <inheritdoc />
    public MessageShape Extract(string content)
    {
        // Empty or whitespace-only input gives Empty rather than Unavailable, the same as the XML
        // walker's not-a-message case.
        if (string.IsNullOrWhiteSpace(content)) return MessageShape.Empty;
        // Reuses the XML walker's input cap, so both paths reject input at the same size.
        if (content.Length > XmlShapeWalker.MaxInputLength)
            return MessageShape.Unavailable(ShapeCoverage.InputLimit);

        var (elementSep, componentSep, terminator) = ReadDelimiters(content);

        var acc = new ShapeAccumulator(_normalizer);

        // Terminator and line splits only — see the class remarks for why
        // a line's prefix is never itself a delimiter.
        foreach (var raw in content.Split(new[] { terminator, '\r', '\n' }))
        {
            // Stop as soon as a cap is hit; Build will report Unavailable anyway.
            if (!acc.IsComplete) break;

            var trimmed = raw.Trim();
            // Fragments shorter than two characters cannot hold a segment ID.
            if (trimmed.Length < 2) continue;

            var parts = trimmed.Split(elementSep);
            // The ID is upper-cased before the check, so lowercase IDs like "isa" still count as
            // segments.
            var id = parts[0].Trim().ToUpperInvariant();

            // Only real X12 segment IDs (2–3 alphanumerics) become
            // containers — a line cut mid-component must not.
            if (!IsSegmentId(id)) continue;

            acc.AddContainer(id);

            for (var i = 1; i < parts.Length; i++)
            {
                if (!acc.IsComplete) break;
                var value = parts[i];
                // Empty elements are skipped, but the index still counts them, so later elements
                // keep their true positions (for example NM1.03 after an empty NM1.02).
                if (value.Length == 0) continue; // §4.4: the node does not exist
                // D2 pads the element index to two digits, so paths read "CLM.01", matching the
                // SkipPaths spelling.
                var path = $"{id}.{i:D2}";
                if (!SkipPaths.Contains(path))
                    EmitElement(acc, path, value, componentSep);
            }
        }

        return acc.Build();
    }

    // A composite element emits one leaf per non-empty component, the
    // first as-is and the qualifier of a composite pair as the declared
    // system. A simple element is a single leaf with no system — and
    // never gains a spurious .1 path (§5 station 4).
    private static void EmitElement(ShapeAccumulator acc, string path, string value,
        char componentSeparator)
    {
        // The component split keeps empty entries, so component numbers stay positional.
        var components = value.Split(componentSeparator);
        if (components.Length == 1)
        {
            // A value without a component separator stays a single leaf at the element path.
            acc.AddLeaf(path, value, declaredSystem: null);
            return;
        }

        // The first component is the qualifier, attached only to the second component's leaf as
        // its declared system.
        var declaredSystem = components[0].Trim();
        for (var c = 0; c < components.Length; c++)
        {
            if (components[c].Length == 0) continue;
            acc.AddLeaf($"{path}.{c + 1}", components[c],
                declaredSystem: c == 1 ? declaredSystem : null);
        }
    }

    // Reads the three declared delimiters from the ISA envelope;
    // falls back to the de-facto * : ~ defaults when absent.
    private static (char Element, char Component, char Terminator) ReadDelimiters(
        string content)
    {
        // The first "ISA" anywhere in the text counts, matched case-insensitively, even when it is
        // not at the start.
        var isa = content.IndexOf("ISA", StringComparison.OrdinalIgnoreCase);
        // 106 characters from the ISA must exist so the component and terminator slots can be
        // read.
        if (isa < 0 || content.Length < isa + IsaComponentSeparatorOffset + 2)
            return ('*', ':', '~');

        // The bundled samples materialize the interchange as ONE
        // unsegmented batch line (spec §5.1): after the fixed-width ISA
        // the delimiters sit in their usual SEPARATOR/COMPONENT/REPETITION
        // slots and much later segments follow in the same line. Reading
        // isa[pos+3] as "the element separator" reports the first element
        // byte instead — out of sample 0 that is '0', a declared
        // delimiter of '0' found nothing to split, walked as one leaf,
        // built an empty shape and was dropped as an extraction failure.
        // Every declared delimiter the bundled corpus actually uses is
        // punctuation; a single letter or digit in a slot is the batch-
        // line signature, so those fall back to the defaults.
        foreach (var delimiter in new[] { isa + 3, isa + IsaComponentSeparatorOffset,
                     isa + IsaComponentSeparatorOffset + 1 })
        {
            // A letter or digit in any delimiter slot rejects all three, falling back to the
            // defaults rather than mixing declared and default values.
            if (char.IsLetterOrDigit(content[delimiter]))
                return ('*', ':', '~');
        }

        return (
            Element: content[isa + 3],
            Component: content[isa + IsaComponentSeparatorOffset],
            Terminator: content[isa + IsaComponentSeparatorOffset + 1]);
    }

    // X12 segment ID: 2 (GS/ST/N1/…) or 3 (ISA/BHT/PLB/CLM/NM1/…) uppercase
    // alphanumerics.
    private static bool IsSegmentId(string candidate)
        => candidate.Length is 2 or 3
           && candidate.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));
}
