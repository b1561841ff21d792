namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>Parsed command-line arguments for Belrorex Loft service mode.</summary>
public class ServiceArgs
{
    /// <summary>True when --service flag was passed.</summary>
    public bool IsServiceMode { get; set; }

    /// <summary>Path to config file specified via --config, or null.</summary>
    public string? ConfigPath { get; set; }

    /// <summary>Resolved config path: explicit --config value, or the platform default.</summary>
    public string ResolvedConfigPath => ConfigPath ?? ServiceArgParser.GetDefaultConfigPath();
}

/// <summary>Parses service-mode command-line arguments without external dependencies.</summary>
public static class ServiceArgParser
{
    /// <summary>Parses the given command-line arguments into a structured result.</summary>
    public static ServiceArgs Parse(string[] args)
    {
        var result = new ServiceArgs();

        for (var i = 0; i < args.Length; i++)
        {
            // Flags must match exactly, including case, and unrecognised arguments are ignored.
            if (args[i] == "--service")
            {
                result.IsServiceMode = true;
            }
            else if (args[i] == "--config" && i + 1 < args.Length)
            {
                // A trailing "--config" with no value is ignored, so the platform default is used.
                // If "--config" appears more than once, the last value wins.
                result.ConfigPath = args[i + 1];
                i++;
            }
        }

        return result;
    }

    /// <summary>Returns the platform-specific default config file path.</summary>
    public static string GetDefaultConfigPath()
    {
        // CommonApplicationData is the machine-wide data folder shared by all accounts, not a
        // per-user profile.
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Belrorex", "config.yaml");
        }

        // Every non-Windows platform gets this fixed path, not only Linux.
        return "/etc/belrorex/config.yaml";
    }
}
