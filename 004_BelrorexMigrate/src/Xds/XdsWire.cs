/*
 * Splits multipart/related HTTP bodies into part bodies and reads ebXML registry responses out of
 * them. SplitMimeParts is the base: it takes the boundary from the content type, cuts the body at
 * each "--boundary" delimiter, drops empty and closing segments, and strips each part's header
 * block. FirstXmlPart and ExtractRetrievedDocument build on it to pick the XML part or the
 * retrieved document bytes. The Parse methods load XML through TryParse, which returns null on
 * malformed XML, so they return null or an empty list instead of throwing.
 */
using System.Xml;
using System.Xml.Linq;

namespace Belrorex.Migrate.Xds;

internal static class XdsWire
{
    internal static List<byte[]> SplitMimeParts(string? contentType, byte[] body)
    {
        var parts = new List<byte[]>();

        // A body that is not multipart/related, or has no boundary parameter, comes back as a
        // single part holding the whole body.
        if (contentType is null || !contentType.Contains("multipart/related", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(body);
            return parts;
        }

        var boundary = GetBoundary(contentType);
        if (boundary is null)
        {
            parts.Add(body);
            return parts;
        }

        var delimiter = System.Text.Encoding.ASCII.GetBytes("--" + boundary);
        foreach (var segment in SplitBytes(body, delimiter))
        {
            // The stripped copy is used only to recognize empty segments, such as the preamble
            // before the first delimiter, and the "--" left after the closing delimiter; the part
            // itself is cut from the unstripped segment.
            var stripped = StripCrLf(segment);
            if (stripped.Length == 0)
            {
                continue;
            }

            if (stripped is [(byte)'-', (byte)'-'])
            {
                continue;
            }

            // Only the line break just before the next delimiter belongs to the delimiter, so
            // that one is removed and any other trailing CR/LF stays in the part body.
            var end = segment.Length;
            if (end > 0 && segment[end - 1] == (byte)'\n')
            {
                end--;
            }

            if (end > 0 && segment[end - 1] == (byte)'\r')
            {
                end--;
            }

            // CR/LF bytes that end the delimiter line are skipped before the part headers.
            var start = 0;
            while (start < end && (segment[start] == (byte)'\r' || segment[start] == (byte)'\n'))
            {
                start++;
            }

            var content = segment[start..end];

            // Headers end at the first CRLFCRLF, and only the bytes after it are kept; a part with
            // no blank line is kept whole, headers included.
            var headerEnd = IndexOf(content, CrLfCrLf, 0);
            parts.Add(headerEnd >= 0 ? content[(headerEnd + 4)..] : content);
        }

        return parts;
    }

    internal static byte[] FirstXmlPart(string? contentType, byte[] body)
    {
        foreach (var part in SplitMimeParts(contentType, body))
        {
            // The first part that contains a '<' byte is taken as XML; if no part does, the whole
            // body is returned.
            if (Array.IndexOf(part, (byte)'<') >= 0)
            {
                return part;
            }
        }

        return body;
    }

    internal static byte[]? ExtractRetrievedDocument(string? contentType, byte[] body)
    {
        var parts = SplitMimeParts(contentType, body);
        // With several parts, the first non-blank part after part 0 is the document; otherwise the
        // base64 text of the Document element under DocumentResponse in the XML part is decoded.
        if (parts.Count > 1)
        {
            for (var index = 1; index < parts.Count; index++)
            {
                if (HasNonWhitespace(parts[index]))
                {
                    return parts[index];
                }
            }
        }

        var soapText = TryParse(FirstXmlPart(contentType, body))
            ?.Descendants(Xdsb + "DocumentResponse")
            .Elements(Xdsb + "Document")
            .FirstOrDefault()?.Value.Trim();

        return string.IsNullOrEmpty(soapText) ? null : Convert.FromBase64String(soapText);
    }

    internal static string? ParseRegistryStatus(byte[] xml)
    {
        var document = TryParse(xml);
        if (document is null)
        {
            return null;
        }

        // A RegistryResponse element anywhere is preferred; failing that, the status attribute is
        // read from the root element.
        var response = document.Descendants(Rs + "RegistryResponse").FirstOrDefault() ?? document.Root;
        return response?.Attribute("status")?.Value;
    }

    internal static IReadOnlyList<string> ParseRegistryErrors(byte[] xml)
    {
        var document = TryParse(xml);
        if (document is null)
        {
            return Array.Empty<string>();
        }

        // Each RegistryError yields one string: its non-empty codeContext attribute, else its
        // text, else an empty string.
        return document
            .Descendants(Rs + "RegistryError")
            .Select(e => e.Attribute("codeContext")?.Value is { Length: > 0 } codeContext
                ? codeContext
                : (string.IsNullOrEmpty(e.Value) ? string.Empty : e.Value))
            .ToList();
    }

    internal static IReadOnlyList<XdsDocumentEntry> ParseDocuments(byte[] xml)
    {
        var document = TryParse(xml);
        if (document is null)
        {
            return Array.Empty<XdsDocumentEntry>();
        }

        var entries = new List<XdsDocumentEntry>();
        foreach (var extrinsic in document.Descendants(Rim + "ExtrinsicObject"))
        {
            var unique = extrinsic
                .Elements(Rim + "ExternalIdentifier")
                .FirstOrDefault(e => (string?)e.Attribute("identificationScheme") == "urn:uuid:2e82c1f6-a085-4c72-9da3-8640a32e42ab")?
                .Attribute("value")?.Value;

            string? repositoryUniqueId = null;
            // If several repositoryUniqueId slots exist, the last one wins.
            foreach (var slot in extrinsic.Elements(Rim + "Slot"))
            {
                if ((string?)slot.Attribute("name") == "repositoryUniqueId")
                {
                    repositoryUniqueId = slot.Element(Rim + "ValueList")?.Element(Rim + "Value")?.Value;
                }
            }

            // Any of the three values may be null when the element or attribute is absent; the
            // entry is still added.
            entries.Add(new XdsDocumentEntry(unique, repositoryUniqueId, extrinsic.Attribute("home")?.Value));
        }

        return entries;
    }

    private static XDocument? TryParse(byte[] xml)
    {
        try
        {
            using var stream = new MemoryStream(xml);
            return XDocument.Load(stream);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static readonly XNamespace Rs = "urn:oasis:names:tc:ebxml-regrep:xsd:rs:3.0";
    private static readonly XNamespace Rim = "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0";
    private static readonly XNamespace Xdsb = "urn:ihe:iti:xds-b:2007";

    private static string? GetBoundary(string contentType)
    {
        foreach (var param in contentType.Split(';'))
        {
            var value = param.Trim();
            // For "multipart/related; boundary=\"abc\"" this returns abc; the first boundary
            // parameter wins and surrounding quotes are trimmed.
            if (value.Length >= 9 && value[..9].Equals("boundary=", StringComparison.OrdinalIgnoreCase))
            {
                return value[9..].Trim('"');
            }
        }

        return null;
    }

    private static List<byte[]> SplitBytes(byte[] source, byte[] delimiter)
    {
        var segments = new List<byte[]>();
        var cursor = 0;
        int found;

        // Source "A--bB--bC" with delimiter "--b" yields A, B and C; there is always one more
        // segment than delimiters found.
        while ((found = IndexOf(source, delimiter, cursor)) >= 0)
        {
            segments.Add(source[cursor..found]);
            cursor = found + delimiter.Length;
        }

        segments.Add(source[cursor..]);
        return segments;
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        // A start past the end returns -1 here, because AsSpan would throw; a start equal to the
        // length gives an empty span and no match.
        if (from > haystack.Length)
        {
            return -1;
        }

        var sub = haystack.AsSpan(from).IndexOf(needle);
        return sub < 0 ? -1 : sub + from;
    }

    private static byte[] StripCrLf(byte[] segment)
    {
        var start = 0;
        var end = segment.Length;

        while (start < end && (segment[start] == (byte)'\r' || segment[start] == (byte)'\n'))
        {
            start++;
        }

        while (end > start && (segment[end - 1] == (byte)'\r' || segment[end - 1] == (byte)'\n'))
        {
            end--;
        }

        return segment[start..end];
    }

    private static readonly byte[] CrLfCrLf = [(byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n'];

    private static bool HasNonWhitespace(byte[] bytes)
    {
        foreach (var value in bytes)
        {
            // Space, tab, CR, LF, vertical tab and form feed count as whitespace.
            if (value is not((byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'\v' or (byte)'\f'))
            {
                return true;
            }
        }

        return false;
    }
}
