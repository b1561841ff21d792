using System.Xml.Linq;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Extracts the comparable shape of an NCPDP SCRIPT message — the
/// pharmacy standard riding in the same <c>OriginalRawMessage</c>
/// column the bencode samples live in.
/// </summary>
/// <remarks>
/// notes/shape_extraction.md §5 station 4. Walks only — never
/// syntax-gates the payload against SCRIPT 2023011 — so a truncated
/// capture degrades to a shorter shape instead of to nothing, which is
/// the difference between "no trained shapes" and "has one". Messages
/// that are not XML at all (a bare NCPDP bencode envelope) come back
/// <see cref="MessageShape.Empty"/> and are counted as an extraction
/// failure by the Assembler.
/// </remarks>
internal sealed class NcpdpShapeExtractor : IMessageShapeExtractor
{
    /// <summary>The <c>MessageStandard</c> value this extractor answers to;
    /// the same normalized label <see cref="Flow.MessageClassResolver"/>
    /// reports.</summary>
    public const string StandardLabel = "NCPDP";

    /// <summary>
    /// Structural <c>MaxDepth</c> equivalent: the SCRIPT element catalogue
    /// holds containers at depth ≤ 3, so past 4 every element is a leaf.
    /// </summary>
    private const int MaxContainerDepth = 4;

    private readonly XmlShapeWalker _walker;

    /// <inheritdoc />
    public string Standard => StandardLabel;

    /// <summary>Constructed by <see cref="MessageShapeExtractorRegistry"/>;
    /// the walker is injectable so tests can drive the normalizer path.</summary>
    public NcpdpShapeExtractor(XmlShapeWalker? walker = null)
    {
        // A null walker gets a fresh default one, so every extractor built without arguments owns
        // its own walker and normalizer.
        _walker = walker ?? new XmlShapeWalker();
    }

    /// <inheritdoc />
    public MessageShape Extract(string content)
        => _walker.Walk(content, ContainerFor);

    // Depth ≤ 4 elements carrying child elements are the canonical
    // repetition containers (<DispenseNumber>, <PrescriptionReferenceNumber>)
    // and the <NCPDPScript> root the comparator anchors on. Leaves — the
    // implicit container (notes/shape_extraction.md §4.5) — are the
    // childless elements beyond them. Commentary, CDATA and attributes
    // never reach this callback.
    private static string? ContainerFor(XElement element, string path, int depth)
    {
        // Elements deeper than MaxContainerDepth never become containers, even when they have
        // children; they still get walked and their own leaves recorded.
        if (depth > MaxContainerDepth) return null;
        // A childless element is a leaf here, so its path goes into the leaves only and never into
        // the container list.
        if (!element.HasElements) return null;
        return path;
    }
}
