/*
 * Loads the source list YAML into a LoftSourceConfiguration, defaulting to a path resolved once in
 * the constructor. Parse substitutes environment placeholders in the raw text, deserializes with
 * underscore naming that ignores unknown keys, then validates each source. Because
 * SourceDefinition.Validate rewrites Type and Framing in place, valid sources come back from Parse
 * in canonical spelling. Invalid sources are still returned after their errors are logged.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Configuration;

/// <summary>
/// YAML-based configuration loader with environment variable interpolation.
/// The path argument, falling back to the instance's configPath, falling back
/// to ${LOFT_HOME}/sources.yaml (default ~/.belrorex/loft/sources.yaml).
/// </summary>
public partial class YamlSourceConfigurationLoader : ISourceConfigurationLoader
{
    private readonly ILogger<YamlSourceConfigurationLoader> _logger;
    private readonly string _configPath;

    public YamlSourceConfigurationLoader(
        ILogger<YamlSourceConfigurationLoader> logger,
        string? configPath = null)
    {
        _logger = logger;
        // The default path is fixed at construction, and Load with no argument always uses this
        // stored value.
        _configPath = SourceConfigurationPaths.Resolve(configPath);
    }

    /// <summary>
    /// The absolute sources.yaml path this loader resolves to when <see cref="Load"/>
    /// is called without an explicit path.
    /// </summary>
    public string ConfigPath => _configPath;

    public LoftSourceConfiguration Load(string? path = null)
    {
        // An explicit path takes precedence over the stored one and is used as given; a missing
        // file yields an empty configuration.
        var filePath = path ?? _configPath;

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Source configuration file not found: {Path}", filePath);
            return new LoftSourceConfiguration();
        }

        var yaml = File.ReadAllText(filePath);
        return Parse(yaml);
    }

    public LoftSourceConfiguration Parse(string yaml)
    {
        var interpolated = InterpolateEnvironmentVariables(yaml);

        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        var config = deserializer.Deserialize<LoftSourceConfiguration>(interpolated)
                     ?? new LoftSourceConfiguration();

        ValidateConfiguration(config);

        return config;
    }

    private string InterpolateEnvironmentVariables(string yaml)
    {
        return EnvVarRegex().Replace(yaml, match =>
        {
            var varName = match.Groups[1].Value;
            var value = Environment.GetEnvironmentVariable(varName);

            if (value is null)
            {
                _logger.LogWarning("Environment variable not set: {Variable}", varName);
                return match.Value; // Leave placeholder intact
            }

            return value;
        });
    }

    private void ValidateConfiguration(LoftSourceConfiguration config)
    {
        foreach (var source in config.Sources)
        {
            var errors = source.Validate();
            foreach (var error in errors)
            {
                // Each message is tagged with the source name, which is empty when the missing
                // name is itself the error.
                _logger.LogError("Source '{Name}': {Error}", source.Name, error);
            }
        }
    }

    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex EnvVarRegex();
}
