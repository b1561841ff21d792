using System.Globalization;

namespace Belrorex.Core.Common;

/// <summary>The region of the operating system's current culture.</summary>
public sealed class SystemRegionDetector : IRegionDetector
{
    /// <inheritdoc />
    /// <remarks>Null under the invariant culture, which names no region.</remarks>
    public string? GetCurrentRegionCode()
    {
        try
        {
            var code = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            return code.Length == 2 && code != "IV" ? code.ToUpperInvariant() : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
