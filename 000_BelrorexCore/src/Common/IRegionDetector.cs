namespace Belrorex.Core.Common;

/// <summary>Tells which country or region this installation runs in.</summary>
public interface IRegionDetector
{
    /// <summary>The ISO 3166 two-letter region code, or null when it cannot be told.</summary>
    string? GetCurrentRegionCode();
}
