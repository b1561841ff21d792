namespace Belrorex.Bridge.Auth;

/// <summary>
/// Canonical Loft capability key constants, for use with RequireCapability()
/// instead of bare strings.
/// </summary>
public sealed class LoftCapabilities
{
    /// <summary>
    /// Operational analytics (monitoring) capability.
    /// </summary>
    public const string Analytics = "loft:monitor";

    /// <summary>
    /// Intelligence capability.
    /// </summary>
    public const string Intelligence = "loft:intelligence";
}
