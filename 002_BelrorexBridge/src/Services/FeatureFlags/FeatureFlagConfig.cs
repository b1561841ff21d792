namespace Belrorex.Bridge.Services.FeatureFlags;

/// <summary>
/// <para><b>What:</b> Configuration model for a single feature flag.</para>
/// <para><b>Why:</b> Standardizes flag definitions across configuration sources.</para>
/// <para><b>How:</b> POCO class used to hydrate an <see cref="IFeatureFlagService"/>.</para>
/// </summary>
public class FeatureFlagConfig
{
    /// <summary>
    /// The unique identifier for the feature flag.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether the flag is globally enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// For percentage rollouts, the chance the flag is enabled (0-100).
    /// </summary>
    public int Percentage { get; set; } = 100;

    /// <summary>
    /// Specific organization IDs that always receive this feature, bypassing percentage constraints.
    /// </summary>
    public string[] OrgIds { get; set; } = Array.Empty<string>();
}
