namespace Belrorex.Loft.Configuration;

/// <summary>
/// The <c>collection</c> block of the source configuration: identity tags declared for a source,
/// or for all sources at the top level. Unset values fall back to the next declaration.
/// </summary>
public class CollectionIdentityDefinition
{
    [YamlDotNet.Serialization.YamlMember(Alias = "environment")]
    public string? Environment { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "service")]
    public string? Service { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "host")]
    public string? Host { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "version")]
    public string? Version { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "partner")]
    public string? Partner { get; set; }
}
