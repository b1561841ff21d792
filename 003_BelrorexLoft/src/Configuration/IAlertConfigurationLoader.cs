/*
 * Declares loading alert rules from a file, whose path is optional, or parsing them from YAML
 * text.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Configuration;

public interface IAlertConfigurationLoader
{
    AlertRulesConfiguration Load(string? path = null);

    AlertRulesConfiguration Parse(string yaml);
}
