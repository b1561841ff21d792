namespace Belrorex.Bridge.Services.FeatureFlags;

/// <summary>
/// <para><b>What:</b> In-memory implementation of <see cref="IFeatureFlagService"/> using a dictionary of flag entries.</para>
/// <para><b>Why:</b> Provides immediate, zero-dependency access to manual feature flags for initial rollouts and A/B testing.</para>
/// <para><b>How:</b> Evaluates named flags against an optional organization ID using an allowlist and a percentage rollout.</para>
/// </summary>
public class InMemoryFeatureFlagService : IFeatureFlagService
{
    private readonly Dictionary<string, FeatureFlagEntry> _flags = new();

    /// <summary>
    /// Sets or overrides a feature flag.
    /// </summary>
    /// <param name="name">Flag identifier.</param>
    /// <param name="enabled">Master toggle.</param>
    /// <param name="percentage">Roll-out percentage (0-100).</param>
    /// <param name="orgIds">Optional allowlist of Organization IDs.</param>
    public void SetFlag(string name, bool enabled, int percentage = 100, string[]? orgIds = null)
    {
        // A later call with the same name replaces the entry. A null allowlist is stored as empty,
        // and the percentage is stored as given without clamping.
        _flags[name] = new FeatureFlagEntry(name, enabled, percentage, orgIds ?? Array.Empty<string>());
    }

    /// <inheritdoc />
    public bool IsEnabled(string flagName, string? orgId = null)
    {
        if (!_flags.TryGetValue(flagName, out var entry))
            return false;

        if (!entry.Enabled)
            return false;

        // If there's an allowlist and an organization ID is provided, check if it's in the list
        if (entry.OrgIds.Length > 0 && orgId != null)
        {
            // With a non-empty allowlist and an orgId, membership alone decides and the percentage
            // is ignored. Without an orgId the allowlist is skipped.
            return entry.OrgIds.Contains(orgId);
        }

        // If no percentage, or 0, it's off
        if (entry.Percentage <= 0)
            return false;

        // A full rollout is on for everyone
        if (entry.Percentage >= 100)
            return true;

        // To ensure consistent roll-out, hash the orgId and check if it falls within the percentage
        if (orgId == null)
            return false;

        // This is 32-bit FNV-1a over the UTF-16 chars of orgId, and uint multiplication wraps.
        // Unlike string.GetHashCode, it gives an org the same bucket in every process.
        var hash = 2166136261u;
        foreach (var ch in orgId)
            hash = (hash ^ ch) * 16777619u;
        // hash % 100 gives a bucket from 0 to 99, so a Percentage of 30 enables orgs in buckets 0
        // to 29, about 30% of them.
        return (hash % 100) < entry.Percentage;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, bool> GetAllFlags(string? orgId = null)
    {
        // Each flag is evaluated with the same orgId, so the result matches calling IsEnabled for
        // each name.
        return _flags.ToDictionary(kvp => kvp.Key, kvp => IsEnabled(kvp.Key, orgId));
    }

    private record FeatureFlagEntry(string Name, bool Enabled, int Percentage, string[] OrgIds);
}
