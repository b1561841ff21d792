using System.Xml;
using System.Xml.Linq;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Walks an XML instance generically, with no element catalogue: canonical
/// paths are exactly the element and attribute names the message uses.
/// </summary>
/// <remarks>
/// Backs the XML-based extractors, which share the path grammar and caps of
/// notes/shape_extraction.md §4.3 and §3.2 and differ only in which elements
/// they call containers.
///
/// Text is the element's concatenated text only — never commentary, never
/// processing instructions (spec §4.9). DTD processing is prohibited
/// outright, so <c>XmlResolver</c> and any entity expansion are moot with no
/// network access attempted either way.
/// </remarks>
internal sealed class XmlShapeWalker
{
    // Structural noise: present on nearly every element, identical across
    // messages, carrying no shape of their own (notes/shape_extraction.md §0).
    // Matched case-insensitively only, never case-folded in the output.
    private static readonly HashSet<string> SkipAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "nullFlavor", "xsi", "schemaLocation", "extension",
    };

    /// <summary>Longest raw message, in characters, that is walked at all.</summary>
    public const int MaxInputLength = 1_048_576;

    /// <summary>Structural depth ceiling; past it the walk invalidates
    /// rather than recursing.</summary>
    public const int MaxDepth = 10;

    /// <summary>Normalizes every leaf value the walk produces.</summary>
    private readonly ShapeValueNormalizer _normalizer;

    /// <summary>Constructed by the individual extractors; the normalizer is
    /// injectable so tests can drive the walk directly.</summary>
    public XmlShapeWalker(ShapeValueNormalizer? normalizer = null)
    {
        _normalizer = normalizer ?? new ShapeValueNormalizer();
    }

    /// <summary>
    /// Walks <paramref name="content"/> and returns its shape, or
    /// <see cref="MessageShape.Empty"/> when the input is not XML at all —
    /// a bare bencode envelope is the norm for the NCPDP samples and is the
    /// normal case there, not an error.
    /// </summary>
    /// <param name="content">The raw message text.</param>
    /// <param name="containerFor">Decides whether an element is a container
    /// and under what canonical name: returns the container path, or null
    /// to make the element a leaf.</param>
    public MessageShape Walk(string content, Func<XElement, string, int, string?> containerFor)
    {
        // Blank input is Empty, the same outcome as non-XML input.
        if (string.IsNullOrWhiteSpace(content)) return MessageShape.Empty;
        if (content.Length > MaxInputLength)
            return MessageShape.Unavailable(ShapeCoverage.InputLimit);

        XDocument doc;
        try
        {
            // MaxCharactersInDocument limits entity expansion as well as raw text, on top of the
            // prohibited DTD.
            using var reader = XmlReader.Create(new StringReader(content),
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null, // never resolve external references
                    MaxCharactersInDocument = MaxInputLength,
                });
            doc = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            // Parse failures, including a prohibited DTD or the character cap, give Empty rather
            // than Unavailable.
            return MessageShape.Empty; // not XML of this standard; the normal NCPDP case
        }

        if (doc.Root is null) return MessageShape.Empty;

        var acc = new ShapeAccumulator(_normalizer);
        // Canonical root, never the document's prefixed spelling — spec §4.3:
        // a namespace prefix is presentation and is stripped by construction.
        WalkElement(doc.Root, doc.Root.Name.LocalName, 0, acc, containerFor);
        return acc.Build();
    }

    private static void WalkElement(XElement element, string path, int depth,
        ShapeAccumulator acc, Func<XElement, string, int, string?> containerFor)
    {
        if (!acc.IsComplete) return;
        // Depth counts from 0 at the root, so elements down to depth 10 are walked and depth 11
        // invalidates the whole shape.
        if (depth > MaxDepth) { acc.Invalidate(ShapeCoverage.DepthLimit); return; }

        var container = containerFor(element, path, depth);
        // A container name returned by the callback is still subject to the accumulator's length
        // and count caps.
        if (container is not null) acc.AddContainer(container);

        // The declared coding system of this element, from its own
        // codeSystem/codeSystemName attribute or a sibling qualifier
        // element; it accompanies this element's code attribute and text.
        var declaredSystem = DeclaredSystemFor(element);

        // Attributes are leaves too. The structural attributes the
        // implementing standards use for routing and hierarchy are skipped.
        foreach (var attribute in element.Attributes())
        {
            // xmlns declarations are namespace syntax, not message content, so they never become
            // leaves.
            if (attribute.IsNamespaceDeclaration) continue;

            var name = attribute.Name.LocalName;
            // Matching on the namespace URI as well as the local name drops attributes whose
            // namespace string is a skip name.
            if (SkipAttributes.Contains(name)
                || SkipAttributes.Contains(attribute.Name.NamespaceName))
                continue;

            // The codeSystem/codeSystemName attributes are skipped
            // as their own leaves — the differ reads them via DeclaredSystemFor —
            // but `code` itself is kept since it carries the coded value (spec §8.3).
            if (name.Equals("codeSystem", StringComparison.OrdinalIgnoreCase)
                || name.Equals("codeSystemName", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the code attribute carries the element's declared system; other attributes go
            // in with none.
            var codeAttribute = name.Equals("code", StringComparison.OrdinalIgnoreCase);
            acc.AddLeaf($"{path}@{name}", attribute.Value,
                declaredSystem: codeAttribute ? declaredSystem : null);
        }

        if (!element.HasElements)
        {
            // Leaf text. An element with both text and children (almost
            // never conformant) has its text discarded: the @value
            // convention is one leaf per element.
            var text = element.Value.Trim();
            // Text is trimmed, so whitespace-only leaf elements add nothing.
            if (text.Length > 0) acc.AddLeaf(path, text, declaredSystem);
            return;
        }

        foreach (var child in element.Elements())
        {
            if (!acc.IsComplete) return;
            // Child paths use local names only, so prefixes and namespaces never appear in paths.
            WalkElement(child, path + "." + child.Name.LocalName, depth + 1, acc,
                containerFor);
        }
    }

    // The declared coding system from a codeSystem or codeSystemName
    // attribute, falling back to a sibling element named after this one
    // with a "Qualifier" suffix. Null when nothing declares one — the
    // differ then emits no structured finding (spec §8.2, §8.3).
    private static string? DeclaredSystemFor(XElement element)
    {
        var viaAttribute = element.Attribute("codeSystem")?.Value;
        if (!string.IsNullOrWhiteSpace(viaAttribute)) return viaAttribute;

        var viaNameAttribute = element.Attribute("codeSystemName")?.Value;
        if (!string.IsNullOrWhiteSpace(viaNameAttribute)) return viaNameAttribute;

        // The sibling lookup compares local names only, so a qualifier in another namespace still
        // matches.
        var sibling = element.Parent?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == element.Name.LocalName + "Qualifier")
            ?.Value;
        return string.IsNullOrWhiteSpace(sibling) ? null : sibling.Trim();
    }
}
