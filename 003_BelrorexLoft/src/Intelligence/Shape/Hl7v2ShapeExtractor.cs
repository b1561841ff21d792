namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Shape extraction for HL7 version 2 content.
///
/// <para>Each line whose first three characters are upper-case letters or digits is a
/// segment: the segment name becomes a container, every populated field repetition an
/// element at <c>SEG.n</c> (MSH numbered from its field separator). Multi-component fields
/// emit one leaf per populated component at <c>SEG.n.c</c> — the first carrying the third
/// component as its coding system — plus a <c>C{count}</c> observation on the field.
/// Segment repetitions carry no distinguishing marker and are conflated by construction.
/// This extractor never inspects individual element semantics or coded values.
///
/// Stateless apart from configuration.
/// </summary>
internal sealed class Hl7v2ShapeExtractor : IMessageShapeExtractor
{
    /// <summary>
    /// The standard label this extractor answers to.
    /// </summary>
    public const string StandardLabel = "HL7v2";

    /// <summary>The 1-based component that names the coding system of a coded element.</summary>
    private const int CodingSystemComponent = 3;

    /// <summary>
    /// Field paths excluded from the shape: the message timestamp and control id, which
    /// differ on every message and say nothing about its structure.
    /// </summary>
    private static readonly HashSet<string> SkipPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "MSH.7", "MSH.10",
    };

    private readonly ShapeValueNormalizer _normalizer;

    public string Standard => StandardLabel;

    public Hl7v2ShapeExtractor(ShapeValueNormalizer? normalizer = null)
    {
        _normalizer = normalizer ?? new ShapeValueNormalizer();
    }

    /// <summary>
    /// Extracts the HL7v2 shape. Returns <see cref="MessageShape.Empty"/> for blank input and
    /// <see cref="MessageShape.Unavailable(ShapeCoverage)"/>(<see cref="ShapeCoverage.InputLimit"/>)
    /// for input over 1 MiB.
    /// </summary>
    public MessageShape Extract(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return MessageShape.Empty;
        }

        // Defensive ceiling: 1 MiB.
        if (content.Length > MessageShape.MaxContentLength)
        {
            return MessageShape.Unavailable(ShapeCoverage.InputLimit);
        }

        var acc = new ShapeAccumulator(_normalizer);

        // Lines are split on both CR and LF, so CRLF input just produces empty lines, which the
        // length check skips.
        foreach (var line in content.Split(new[] { '\r', '\n' }))
        {
            if (!acc.IsComplete)
            {
                break;
            }

            var segment = line.TrimEnd();
            // Lines shorter than 3 characters after trimming, or whose first three characters are
            // not upper-case letters or digits, are ignored without invalidating the shape.
            if (segment.Length < 3)
            {
                continue;
            }

            var segmentName = segment[..3];
            if (!IsSegmentName(segmentName))
            {
                continue;
            }

            acc.AddContainer(segmentName);

            var isMsh = segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
            var fields = segment.Split('|');

            for (int i = 1; i < fields.Length; i++)
            {
                if (!acc.IsComplete)
                {
                    break;
                }

                // For MSH, split index i is field i+1 because the separator counts as MSH-1. The
                // skip paths MSH.7 and MSH.10 depend on this numbering.
                var fieldIndex = isMsh ? i + 1 : i;
                var fieldValue = fields[i];
                if (fieldValue.Length == 0)
                {
                    continue;
                }

                var fieldPath = $"{segmentName}.{fieldIndex}";
                if (SkipPaths.Contains(fieldPath))
                {
                    continue;
                }

                foreach (var repetition in fieldValue.Split('~'))
                {
                    if (!acc.IsComplete)
                    {
                        break;
                    }

                    if (repetition.Length == 0)
                    {
                        continue;
                    }

                    EmitField(acc, fieldPath, repetition);
                }
            }
        }

        return acc.Build();
    }

    private static void EmitField(ShapeAccumulator acc, string fieldPath, string fieldValue)
    {
        var components = fieldValue.Split('^');
        if (components.Length == 1)
        {
            acc.AddLeaf(fieldPath, fieldValue, null);
            return;
        }

        // The coding system is attached only to the first component's leaf.
        var codingSystem = components.Length >= CodingSystemComponent
            ? NullIfEmpty(components[CodingSystemComponent - 1])
            : null;

        int componentCount = 0;
        for (int c = 0; c < components.Length; c++)
        {
            if (components[c].Length == 0)
            {
                continue;
            }

            // The count is the position of the last populated component, not how many are
            // populated. For example, "A^^C" gives C3.
            componentCount = c + 1;
            var sysCtx = c == 0 ? codingSystem : null;
            acc.AddLeaf($"{fieldPath}.{c + 1}", components[c], sysCtx);
        }

        acc.AddObservation(new ShapeLeaf
        {
            Path = fieldPath,
            NormalizedPattern = $"C{componentCount}",
            ExactValue = null,
        });
    }

    private static string? NullIfEmpty(string value)
        => value.Length != 0 ? value : null;

    private static bool IsSegmentName(string candidate)
        => candidate.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));
}
