namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// A Rhapsody server version, e.g. <c>7.2.1</c>. Major and minor are read out; the reported text is
/// kept in <see cref="ServerVersion.Raw"/>.
/// </summary>
public record RhapsodyVersion : ServerVersion
{
    /// <summary>
    /// Reads the leading <c>major[.minor]</c> numbers of <paramref name="text"/>; anything after
    /// them (<c>7.1.0-b12</c>) is kept only in <see cref="ServerVersion.Raw"/>.
    /// </summary>
    public static bool TryParse(string? text, out RhapsodyVersion version)
    {
        version = null!;
        if (!TryRead(text, out var major, out var minor))
            return false;

        version = new RhapsodyVersion { Major = major, Minor = minor, Raw = text!.Trim() };
        return true;
    }
}
