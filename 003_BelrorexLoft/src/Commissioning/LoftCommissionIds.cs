namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Rules for a commission's identity. The id names the commission's document
/// file, so it must be a plain, filesystem-safe name.
/// </summary>
public static class LoftCommissionIds
{
    /// <summary>
    /// Generous for a descriptive name, still far under typical path limits.
    /// </summary>
    public const int MaximumLength = 128;

    /// <summary>True when <paramref name="id"/> is usable as a commissioning id.</summary>
    public static bool IsSafe(string? id)
    {
        // Null, empty or longer than 128 characters is never usable.
        if (string.IsNullOrEmpty(id) || id.Length > MaximumLength)
        {
            return false;
        }
        // No leading dot and no ".." anywhere, so a name can never act as
        // a path component.
        if (id[0] == '.' || id.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }
        // Only ASCII letters, digits, '-', '.' and '_' are allowed, so separators, drive colons
        // and spaces are rejected. For example "site-01.v2" passes and "a/b" fails.
        return id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
    }
}
