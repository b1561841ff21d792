namespace Belrorex.Bridge.Services.FeatureFlags;

/// <summary>
/// Feature flags, optionally targeted at organisations or rolled out to a percentage of them.
/// </summary>
public interface IFeatureFlagService
{
    /// <summary>True when the flag is on for the organisation (or globally when <paramref name="orgId"/> is null).</summary>
    bool IsEnabled(string flagName, string? orgId = null);

    /// <summary>Every flag with its state for the organisation.</summary>
    IReadOnlyDictionary<string, bool> GetAllFlags(string? orgId = null);
}
