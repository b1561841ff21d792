using System.Globalization;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// A Mirth Connect server version as reported by <c>GET /api/server/version</c>, e.g. <c>4.4.1</c>.
/// </summary>
public partial record MirthVersion
{
    public required int Major { get; init; }

    public required int Minor { get; init; }

    /// <summary>The version text as the server reported it.</summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>Reads the leading <c>major[.minor]</c> numbers of <paramref name="text"/>.</summary>
    public static bool TryParse(string? text, out MirthVersion version)
    {
        version = null!;
        var match = text is null ? Match.Empty : LeadingVersion().Match(text);
        if (!match.Success)
            return false;

        version = new MirthVersion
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
