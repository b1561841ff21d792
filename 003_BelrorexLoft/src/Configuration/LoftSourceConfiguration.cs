using Microsoft.Extensions.Logging;
using Belrorex.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Configuration;

/// <summary>
/// The source configuration file (<c>sources.yaml</c>): the message sources and an optional default
/// collection identity for all of them.
/// </summary>
public class LoftSourceConfiguration
{
    [YamlMember(Alias = "sources")]
    public List<SourceDefinition> Sources { get; set; } = new();

    /// <summary>
    /// Collection identity that applies to every source without its own <c>collection</c> block.
    /// </summary>
    [YamlMember(Alias = "collection")]
    public CollectionIdentityDefinition? Collection { get; set; }
}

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
