namespace Belrorex.Loft.Configuration;

/// <summary>
/// Where the source configuration file lives: an explicit path, else
/// <c>${LOFT_HOME}/sources.yaml</c>, else <c>~/.belrorex/loft/sources.yaml</c>.
/// </summary>
public static class SourceConfigurationPaths
{
    /// <summary>The file name of the source configuration.</summary>
    public const string FileName = "sources.yaml";

    /// <summary>Resolves the absolute path of the source configuration file.</summary>
    public static string Resolve(string? configPath)
    {
        if (!string.IsNullOrWhiteSpace(configPath))
            return Path.GetFullPath(configPath);

        var loftHome = Environment.GetEnvironmentVariable("LOFT_HOME");
        var folder = !string.IsNullOrWhiteSpace(loftHome)
            ? loftHome
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft");

        return Path.GetFullPath(Path.Combine(folder, FileName));
    }
}
