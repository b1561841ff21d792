/*
 * Builds the XML for a CCDA document with LINQ to XML, and every element it creates is in the HL7
 * v3 namespace. Callers build the tree from E, Coded, Cd, Low and Table. Ts, Date and Num turn
 * values into invariant-culture strings for attributes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Belrorex.Migrate.Ccda;

/// <summary>
/// Helpers for writing a minimal CCDA document: element and attribute construction in the
/// HL7 v3 namespace, coded values, timestamps, and simple narrative tables.
/// </summary>
internal static class CcdaXml
{
    public static readonly XNamespace V3 = "urn:hl7-org:v3";
    public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Null items in content are dropped, so callers can pass optional children or attributes
    /// inline and an absent one adds nothing.
    /// </summary>
    public static XElement E(string name, params object?[] content) =>
        new(V3 + name, content.Where(c => c != null).Cast<object>().ToArray());

    /// <summary>
    /// Plain attributes have no namespace; only XsiType uses the schema-instance namespace.
    /// </summary>
    public static XAttribute A(string name, string value) => new(name, value);
    public static XAttribute XsiType(string type) => new(Xsi + "type", type);

    public static XElement Coded(string name, string code, string codeSystem, string? codeSystemName, string? display)
    {
        var element = new XElement(V3 + name, A("code", code), A("codeSystem", codeSystem));
        if (codeSystemName != null) element.Add(A("codeSystemName", codeSystemName));
        if (display != null) element.Add(A("displayName", display));
        return element;
    }

    public static XElement Cd(string name, CcdaCodedConcept c)
    {
        var element = new XElement(V3 + name, XsiType("CD"), A("code", c.Code), A("codeSystem", c.CodeSystemOid));
        if (c.CodeSystemName != null) element.Add(A("codeSystemName", c.CodeSystemName));
        if (c.DisplayName != null) element.Add(A("displayName", c.DisplayName));
        return element;
    }

    /// <summary>
    /// The low bound of an effective time: the date when known, otherwise nullFlavor UNK.
    /// </summary>
    public static XElement Low(DateTimeOffset? d)
    {
        if (d is null) return E("low", A("nullFlavor", "UNK"));
        // Only the calendar day is kept, so 2021-03-05 at 14:07 gives value 20210305.
        return E("low", A("value", Date(d.Value)));
    }

    public static string Ts(DateTimeOffset d)
    {
        var offset = d.Offset;
        // Hours and Minutes are both negative for a negative offset, so the sign is taken once and
        // the parts are made absolute: -05:30 gives -0530, and a zero offset gives +0000.
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return d.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) +
               sign + Math.Abs(offset.Hours).ToString("00", System.Globalization.CultureInfo.InvariantCulture) +
               Math.Abs(offset.Minutes).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string Date(DateTimeOffset d) => d.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives up to twelve decimals, drops trailing zeros and uses no group separator, so 72.50
    /// gives "72.5" and 3.0 gives "3".
    /// </summary>
    public static string Num(double value) => value.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A stable GUID from a seed, for ids the source lacks.</summary>
    public static string StableGuid(string seed)
    {
        // MD5's 16 bytes exactly fill a Guid, so the same seed always yields the same id across
        // runs.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(seed));
        return new Guid(hash).ToString();
    }

    /// <summary>
    /// Headers form a single thead row of th cells, and rows, such as those from Row, go into tbody
    /// in the order given.
    /// </summary>
    public static XElement Table(IReadOnlyList<string> headers, IEnumerable<XElement> rows) =>
        new(V3 + "text",
            new XElement(V3 + "table", A("border", "1"), A("width", "100%"),
                new XElement(V3 + "thead", new XElement(V3 + "tr", headers.Select(h => new XElement(V3 + "th", h)))),
                new XElement(V3 + "tbody", rows)));

    /// <summary>One table body row of plain cells.</summary>
    public static XElement Row(params string[] cells) =>
        new(V3 + "tr", cells.Select(c => new XElement(V3 + "td", c)));
}
