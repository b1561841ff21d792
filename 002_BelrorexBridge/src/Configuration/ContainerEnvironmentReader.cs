namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Container/orchestrator-friendly overrides for the handful of config values operators most
/// commonly need to set in a container: the LOFT health port, license key, log settings and
/// the config file path.
/// </summary>
public class ContainerEnvironmentReader
{
    /// <summary>
    /// Two variables feed loft:license_key. When both are set, whichever is enumerated later
    /// overwrites the other.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnvVarToConfigKey =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BELROREX_LOFT_HEALTH_PORT"] = "loft:health_port",
            ["BELROREX_LOFT_LICENSE_KEY"] = "loft:license_key",
            ["BELROREX_LOFT_LOG_PATH"] = "loft:log:path",
            ["BELROREX_LOFT_LOG_ROTATION"] = "loft:log:rotation",
            ["BELROREX_LOFT_LOG_RETENTION_DAYS"] = "loft:log:retention_days",
            ["BELROREX_LOFT_LOG_FORMAT"] = "loft:log:format",
            ["BELROREX_LOFT_LOG_MAX_FILE_SIZE_MB"] = "loft:log:max_file_size_mb",
            ["BELROREX_LICENSE_KEY"] = "loft:license_key",
            ["BELROREX_CONFIG"] = "belrorex:config_path",
        };

    private readonly Func<string, string?> _getEnvVar;

    public ContainerEnvironmentReader() : this(Environment.GetEnvironmentVariable)
    {
    }

    /// <param name="getEnvVar">Seam for tests; production uses <see cref="Environment.GetEnvironmentVariable"/>.</param>
    public ContainerEnvironmentReader(Func<string, string?> getEnvVar)
    {
        _getEnvVar = getEnvVar;
    }

    /// <summary>
    /// Returns a config-key -> value dictionary of every env var we know how to translate that is
    /// actually set (non-null, empty string included — presence is what counts, matching how
    /// container orchestrators pass env vars). Intended as a higher-priority <c>IConfigurationSource</c>.
    /// </summary>
    public IReadOnlyDictionary<string, string> ReadOverrides()
    {
        // Keys compare case-insensitively, like IConfiguration keys.
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (envVar, configKey) in EnvVarToConfigKey)
        {
            // The variable is looked up by the name spelled in the table. The table's ignore-case
            // comparer does not widen the environment lookup.
            var value = _getEnvVar(envVar);
            // An empty value still counts and replaces any lower-priority setting with an empty
            // string.
            if (value is not null)
            {
                overrides[configKey] = value;
            }
        }

        return overrides;
    }

    /// <summary>
    /// This is the same table that ReadOverrides walks.
    /// </summary>
    public static IReadOnlyDictionary<string, string> KnownMappings => EnvVarToConfigKey;
}
