namespace Belrorex.Bridge.Services.FeatureFlags;

/// <summary>
/// <para><b>What:</b> Configuration settings for the feature flag system.</para>
/// <para><b>Why:</b> Enables binding strongly typed settings from appsettings.json.</para>
/// <para><b>How:</b> Contains a list of FeatureFlagConfig which defines individual flag states.</para>
/// </summary>
public class FeatureFlagOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FeatureFlags";

    /// <summary>
    /// List of manual flags to load into the system on startup.
    /// </summary>
    public List<FeatureFlagConfig> Flags { get; set; } = new();
}
