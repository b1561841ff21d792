using Belrorex.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Service;

/// <summary>
/// Renders <see cref="ServiceConfigDocument"/> as the service-mode <c>config.yaml</c>:
/// <c>loft:</c> with <c>health_port</c>, <c>log.path</c> and the <c>sources</c> list in the same
/// keys the source configuration loader reads.
/// </summary>
public sealed class YamlServiceConfigWriter : IServiceConfigWriter
{
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitEmptyCollections)
        .Build();

    /// <inheritdoc />
    public string Render(ServiceConfigDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var yaml = new System.Text.StringBuilder();
        yaml.Append("loft:\n");
        yaml.Append($"  health_port: {document.HealthPort}\n");
        if (!string.IsNullOrWhiteSpace(document.LogPath))
            yaml.Append("  log:\n").Append($"    path: {Serializer.Serialize(document.LogPath).Trim()}\n");

        if (document.Sources.Count == 0)
        {
            yaml.Append("  sources: []\n");
            return yaml.ToString();
        }

        yaml.Append("  sources:\n");
        foreach (var line in Serializer.Serialize(document.Sources).ReplaceLineEndings("\n").TrimEnd('\n').Split('\n'))
            yaml.Append("    ").Append(line).Append('\n');
        return yaml.ToString();
    }

    /// <inheritdoc />
    public Result Write(ServiceConfigDocument document, string path)
    {
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(path, Render(document));
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Failure(Error.Create("SERVICE_CONFIG_WRITE_FAILED", $"Could not write {path}: {ex.Message}"));
        }
    }
}
