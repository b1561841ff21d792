/*
 * Settings for the Lumen admin feature, including where its managed state file lives.
 */
namespace Belrorex.Bridge.Configuration;

public sealed record LumenAdminConfiguration
{
    public const string SectionName = "LumenAdmin";

    public bool Enabled { get; init; }

    public string AccountBaseUrl { get; init; } = "https://account.belrorex.example";

    public string? StatePath { get; init; }

    public int PollIntervalMinutes { get; init; } = 15;

    public string ResolveStatePath()
    {
        // A configured path has its environment variables expanded and is made absolute against
        // the current directory. Otherwise the file defaults to .belrorex/lumen/managed-state.json
        // under the user profile.
        if (!string.IsNullOrWhiteSpace(StatePath))
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(StatePath));

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex",
            "lumen",
            "managed-state.json");
    }
}
