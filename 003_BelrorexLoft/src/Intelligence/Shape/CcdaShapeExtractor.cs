using System.Xml.Linq;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Shape extraction for HL7 CDA (C-CDA) documents.
///
/// A CDA document is, structurally, XML — so the <see cref="XmlShapeWalker"/> does the
/// work, with one CDA-specific twist: a <c>templateId</c> element with a non-empty
/// <c>@root</c> acts as a <b>container</b>, named by <see cref="TemplatePrefix"/> plus the
/// template identifier.
///
/// The result is the ordinary <see cref="MessageShape"/>.
/// Stateless apart from configuration.
/// </summary>
internal sealed class CcdaShapeExtractor : IMessageShapeExtractor
{
    /// <summary>
    /// The standard label this extractor answers to.
    /// </summary>
    public const string StandardLabel = "CCDA";

    /// <summary>
    /// Container-path prefix for template identifiers — the discriminator that keeps a
    /// template container distinct from a path into content.
    /// </summary>
    public const string TemplatePrefix = "template:";

    private readonly XmlShapeWalker _walker;

    public string Standard => StandardLabel;

    public CcdaShapeExtractor(XmlShapeWalker? walker = null)
    {
        _walker = walker ?? new XmlShapeWalker();
    }

    /// <summary>
    /// The XmlShapeWalker does all parsing and limits. This class only supplies the
    /// template-container rule.
    /// </summary>
    public MessageShape Extract(string content)
        => _walker.Walk(content, ContainerFor);

    /// <summary>
    /// Only a templateId element with a non-blank root opens a container. The element name is
    /// matched case-insensitively and the root is trimmed.
    /// </summary>
    private static string? ContainerFor(XElement element, string path, int depth)
    {
        if (!element.Name.LocalName.Equals("templateId", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var root = element.Attribute("root")?.Value?.Trim();
        return string.IsNullOrEmpty(root) ? null : TemplatePrefix + root;
    }
}
