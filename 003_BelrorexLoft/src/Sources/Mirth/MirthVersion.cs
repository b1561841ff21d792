namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// A Mirth Connect server version as reported by <c>GET /api/server/version</c>, e.g. <c>4.4.1</c>.
/// </summary>
public record MirthVersion : ServerVersion
{
    /// <summary>Reads the leading <c>major[.minor]</c> numbers of <paramref name="text"/>.</summary>
    public static bool TryParse(string? text, out MirthVersion version)
    {
        version = null!;
        if (!TryRead(text, out var major, out var minor))
            return false;

        version = new MirthVersion { Major = major, Minor = minor, Raw = text!.Trim() };
        return true;
    }
}
