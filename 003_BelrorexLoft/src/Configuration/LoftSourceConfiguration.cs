using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Onboarding.Compiler;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Configuration;

public interface ISourceConfigurationLoader
{
    /// <summary>
    /// A null path falls back to the loader's default location.
    /// </summary>
    LoftSourceConfiguration Load(string? path = null);
}

public interface ISourceConfigurationWriter
{
    /// <summary>
    /// The file that UpdateMonitoring rewrites.
    /// </summary>
    string ConfigPath { get; }

    /// <summary>
    /// Changes one source's monitoring settings only; failure is a Result, not an exception.
    /// </summary>
    Result UpdateMonitoring(string sourceName, SourceMonitoringSettings settings);
}
