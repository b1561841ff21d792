using System.Globalization;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// A Rhapsody server version, e.g. <c>7.2.1</c>. Major and minor are read out; the reported text is
/// kept in <see cref="Raw"/>.
/// </summary>
public partial record RhapsodyVersion
{
    public required int Major { get; init; }

    public required int Minor { get; init; }

    /// <summary>The version text as the server reported it.</summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>
    /// Reads the leading <c>major[.minor]</c> numbers of <paramref name="text"/>; anything after
    /// them (<c>7.1.0-b12</c>) is kept only in <see cref="Raw"/>.
    /// </summary>
    public static bool TryParse(string? text, out RhapsodyVersion version)
    {
        version = null!;
        var match = text is null ? Match.Empty : LeadingVersion().Match(text);
        if (!match.Success)
            return false;

        version = new RhapsodyVersion
        {
            Major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            Minor = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0,
            Raw = text!.Trim(),
        };
        return true;
    }

    [GeneratedRegex(@"^\s*[vV]?(\d{1,6})(?:\.(\d{1,6}))?")]
    private static partial Regex LeadingVersion();
}
