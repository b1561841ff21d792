namespace Belrorex.Core.Common;

/// <summary>Regional rules that change defaults, such as telemetry consent.</summary>
public static class RegionPolicy
{
    /// <summary>EU member states, the other EEA states and the United Kingdom.</summary>
    private static readonly HashSet<string> EuUkGdprRegions = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV",
        "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
        "IS", "LI", "NO",
        "GB", "UK",
    };

    /// <summary>
    /// True when the region falls under the EU or UK GDPR. An unknown region (null or blank) counts
    /// as one, so consent stays off where the region cannot be told.
    /// </summary>
    public static bool IsEuUkGdprRegion(string? regionCode) =>
        string.IsNullOrWhiteSpace(regionCode) || EuUkGdprRegions.Contains(regionCode.Trim());
}
