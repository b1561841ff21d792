using System.Globalization;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Sources;

/// <summary>
/// An integration engine's server version: major and minor are read out; the reported text is kept
/// in <see cref="Raw"/>.
/// </summary>
public abstract partial record ServerVersion
{
    public required int Major { get; init; }

    public required int Minor { get; init; }

    /// <summary>The version text as the server reported it.</summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>
    /// Reads the leading <c>major[.minor]</c> numbers of <paramref name="text"/>; anything after
    /// them (<c>7.1.0-b12</c>) is kept only in <see cref="Raw"/>.
    /// </summary>
    protected static bool TryRead(string? text, out int major, out int minor)
    {
        var match = text is null ? Match.Empty : LeadingVersion().Match(text);
        major = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        minor = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        return match.Success;
    }

    [GeneratedRegex(@"^\s*[vV]?(\d{1,6})(?:\.(\d{1,6}))?")]
    private static partial Regex LeadingVersion();
}
