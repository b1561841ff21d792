using Belrorex.Loft.Flow;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Holds the extractors (<see cref="IMessageShapeExtractor"/>)
/// relating a <c>MessageStandard</c> to its structural extractor.
/// </summary>
/// <remarks>
/// notes/shape_extraction.md §7. Key is the normalized standard; registration of a
/// duplicate standard is a host defect.
/// </remarks>
public sealed class MessageShapeExtractorRegistry : IMessageShapeExtractorRegistry
{
    /// <summary>
    /// Keyed by the normalized standard with ordinal comparison, so lookups must pass through
    /// NormalizeStandard too.
    /// </summary>
    private readonly Dictionary<string, IMessageShapeExtractor> _byStandard;

    public MessageShapeExtractorRegistry(IEnumerable<IMessageShapeExtractor> extractors)
    {
        // ToDictionary throws ArgumentException on a second extractor whose normalized standard
        // matches an earlier one, so a duplicate registration fails at construction rather than
        // silently replacing the first.
        _byStandard = extractors.ToDictionary(
            e => MessageClassResolver.NormalizeStandard(e.Standard),
            StringComparer.Ordinal);
    }

    /// <summary>The full bundled extractor set in its bundled order.
    /// HL7v2 first — the only extractor with a structured field vocabulary
    /// (notes/shape_extraction.md §11).</summary>
    public static MessageShapeExtractorRegistry CreateDefault() => new([
        new Hl7v2ShapeExtractor(),
        new FhirShapeExtractor(),
        new NcpdpShapeExtractor(),
        new X12ShapeExtractor(),
        new CcdaShapeExtractor(),
    ]);

    /// <inheritdoc />
    public IMessageShapeExtractor? For(string standard)
        => _byStandard.GetValueOrDefault(MessageClassResolver.NormalizeStandard(standard));

    /// <inheritdoc />
    public IReadOnlyCollection<string> SupportedStandards => _byStandard.Keys;
}
