/*
 * Reads the alert rules YAML, from a given path or a fixed file under the user profile, into an
 * AlertRulesConfiguration. Load passes the file text to Parse. Parse first substitutes ${NAME}
 * placeholders from environment variables, then deserializes with underscore naming while ignoring
 * unknown keys, and finally cross-checks the rules against the declared channels and escalation
 * chains. Problems are only logged, and the configuration is returned regardless.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Configuration;

/// <summary>
/// YAML-based alert configuration loader with environment variable interpolation.
/// Loads from ~/.belrorex/loft/alerts.yaml unless a path is given.
/// </summary>
public partial class YamlAlertConfigurationLoader : IAlertConfigurationLoader
{
    private readonly ILogger<YamlAlertConfigurationLoader> _logger;

    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".belrorex", "loft", "alerts.yaml");

    public YamlAlertConfigurationLoader(ILogger<YamlAlertConfigurationLoader> logger)
    {
        _logger = logger;
    }

    public AlertRulesConfiguration Load(string? path = null)
    {
        var filePath = path ?? DefaultPath;

        // A missing file is not an error; it logs a warning and yields an empty configuration.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Alert configuration file not found: {Path}", filePath);
            return new AlertRulesConfiguration();
        }

        var yaml = File.ReadAllText(filePath);
        return Parse(yaml);
    }

    public AlertRulesConfiguration Parse(string yaml)
    {
        // Substitution is textual and happens before parsing, so a variable's value becomes part
        // of the YAML itself.
        var interpolated = InterpolateEnvironmentVariables(yaml);

        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // An empty document deserializes to null, which becomes an empty configuration.
        var config = deserializer.Deserialize<AlertRulesConfiguration>(interpolated)
                     ?? new AlertRulesConfiguration();

        Validate(config);

        return config;
    }

    private string InterpolateEnvironmentVariables(string yaml)
    {
        return EnvVarRegex().Replace(yaml, match =>
        {
            var varName = match.Groups[1].Value;
            var value = Environment.GetEnvironmentVariable(varName);

            // An unset variable keeps its ${NAME} text, so the literal placeholder reaches the
            // parsed value.
            if (value is null)
            {
                _logger.LogWarning("Environment variable not set: {Variable}", varName);
                return match.Value;
            }

            return value;
        });
    }

    private void Validate(AlertRulesConfiguration config)
    {
        // Sets of declared names give fast lookups; a duplicated name simply collapses into one
        // entry.
        var channelNames = new System.Collections.Generic.HashSet<string>(
            config.Channels.Select(c => c.Name));

        var chainNames = new System.Collections.Generic.HashSet<string>(
            config.EscalationChains.Select(c => c.Name));

        // A missing name or type is logged as an error, and an unknown channel or chain reference
        // only as a warning; nothing here changes or rejects the configuration.
        foreach (var rule in config.Rules)
        {
            if (string.IsNullOrEmpty(rule.Name))
                _logger.LogError("Alert rule is missing 'name'");

            if (string.IsNullOrEmpty(rule.Type))
                _logger.LogError("Alert rule '{Name}' is missing 'type'", rule.Name);

            foreach (var ch in rule.Channels)
            {
                if (!channelNames.Contains(ch))
                    _logger.LogWarning(
                        "Alert rule '{Name}' references undefined channel '{Channel}'",
                        rule.Name, ch);
            }

            if (rule.EscalationChain is not null && !chainNames.Contains(rule.EscalationChain))
                _logger.LogWarning(
                    "Alert rule '{Name}' references undefined escalation chain '{Chain}'",
                    rule.Name, rule.EscalationChain);
        }
    }

    /// <summary>
    /// Matches "${", then one or more characters other than "}", then a closing brace; "${}" has
    /// nothing in between and is left alone.
    /// </summary>
    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex EnvVarRegex();
}
