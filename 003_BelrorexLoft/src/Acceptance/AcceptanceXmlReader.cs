/*
 * Parses an XML string into an XElement in two passes. The first pass streams the content to check
 * limits on node count and depth, and only then is the tree built with the same settings. Any
 * rejection or XmlException returns null rather than throwing. The helper methods also return null
 * for missing, repeated or non-leaf elements.
 */
using System.Xml;
using System.Xml.Linq;

namespace Belrorex.Loft.Acceptance;

/// <summary>
/// A deliberately minimal acceptance XML parser.
/// </summary>
public sealed class AcceptanceXmlReader
{
    public const int MaximumCharacters = 1_048_576;
    public const int MaximumDepth = 64;
    public const int MaximumNodes = 32_768;

    public XElement? Read(string content)
    {
        // Empty, whitespace-only or oversize input is rejected before any reader is created.
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaximumCharacters) return null;
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumCharacters,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        try
        {
            using (var reader = XmlReader.Create(new StringReader(content), settings))
            {
                var nodes = 0;
                while (reader.Read())
                {
                    nodes++;
                    // Every node visited counts, including end tags and whitespace, so <a>x</a>
                    // uses three.
                    if (reader.Depth > MaximumDepth || nodes > MaximumNodes) return null;
                }
            }
            // A new reader is needed because the first one has already been read to the end.
            using var materialized = XmlReader.Create(new StringReader(content), settings);
            return XElement.Load(materialized);
        }
        catch (XmlException) { return null; }
    }
    public XElement? Child(XElement parent, string name)
    {
        if (parent is null) return null;
        // Looks for the name in the parent's namespace, and taking two matches is enough to spot
        // duplicates.
        var matches = parent.Elements(parent.Name.Namespace + name).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    public string? Text(XElement? element)
    {
        if (element is null || element.HasElements) return null;
        var text = element.Value.Trim();
        // Text that is empty after trimming, or longer than 1024 characters, gives null.
        return text.Length is > 0 and <= 1024 ? text : null;
    }
}
