/*
 * Settings for Lumen credential references. The descriptor file path is resolved the same way as
 * the admin state path, and lease length is capped.
 */
namespace Belrorex.Bridge.Configuration;

public sealed record LumenCredentialConfiguration
{
    public const string SectionName = "LumenCredentials";

    public bool CustomerVaultEnabled { get; init; }

    public string? DescriptorPath { get; init; }

    public int MaxLeaseMinutes { get; init; } = 15;

    public string ResolveDescriptorPath()
    {
        if (!string.IsNullOrWhiteSpace(DescriptorPath))
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(DescriptorPath));

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex",
            "lumen",
            "credential-references.json");
    }

    /// <summary>
    /// Lease minutes are clamped to the range 1 to 15, so 60 gives 15 minutes, 0 or -5 gives 1, and
    /// 10 stays 10.
    /// </summary>
    public TimeSpan ResolveMaximumLease()
        => TimeSpan.FromMinutes(Math.Clamp(MaxLeaseMinutes, 1, 15));
}
