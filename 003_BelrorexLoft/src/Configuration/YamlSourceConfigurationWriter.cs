using Belrorex.Core;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Belrorex.Loft.Configuration;

/// <summary>
/// Edits the per-source monitoring keys in the source configuration file.
///
/// The file is read with YamlDotNet's representation model. The monitoring keys are replaced on
/// the matching source node only, and the model is saved back to the file. Other keys on the
/// source are kept as they are.
///
/// The merged source is validated before anything is written, so a bad value is rejected
/// instead of leaving a file that the loader would refuse.
///
/// The original file is copied to <c>&lt;config&gt;.bak</c> before the new content is written.
/// </summary>
public sealed class YamlSourceConfigurationWriter : ISourceConfigurationWriter
{
    /// <summary>
    /// The loader is used only to validate the merged source; the edit itself goes through the YAML
    /// node tree so other keys on the source stay as they are.
    /// </summary>
    public YamlSourceConfigurationWriter(ISourceConfigurationLoader loader, string? configPath = null)
    {
        _loader = loader;
        ConfigPath = SourceConfigurationPaths.Resolve(configPath);
    }

    private readonly ISourceConfigurationLoader _loader;

    public string ConfigPath { get; }

    public Result UpdateMonitoring(string sourceName, SourceMonitoringSettings settings)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
            return Result.Failure(Error.Create("SOURCE_NAME_REQUIRED", "A source name is required."));

        if (!File.Exists(ConfigPath))
            return Result.Failure(Error.Create("SOURCE_CONFIG_NOT_FOUND",
                $"No source configuration file at {ConfigPath}. Add a source before editing its monitoring settings."));

        string original;
        YamlStream document;
        try
        {
            original = File.ReadAllText(ConfigPath);
            document = new YamlStream();
            using var reader = new StringReader(original);
            document.Load(reader);
        }
        catch (Exception e)
        {
            return Result.Failure(Error.Create("SOURCE_CONFIG_UNREADABLE",
                $"Could not read {ConfigPath}: {e.Message}"));
        }

        // Locate the mapping before anything is modified so a "not found" never touches the file.
        var located = LocateSourceNode(document, sourceName);
        if (located.IsFailure)
            return Result.Failure(located.Error);

        // Refuse to write a merge the loader would reject, rather than leaving a file the next
        // start-up fails on.
        var validity = ValidateMerged(sourceName, settings);
        if (validity.IsFailure)
            return validity;

        ApplyMonitoring(located.Value!, settings);

        try
        {
            // The backup holds the text read at the start of this call and is written before the
            // config, so a failed save still leaves the previous content beside it. Each
            // successful edit overwrites the earlier backup.
            File.WriteAllText(ConfigPath + ".bak", original);
            using var writer = new StringWriter();
            // Anchors and aliases are not generated, so the saved file spells out every node in
            // full.
            document.Save(writer, assignAnchors: false);
            File.WriteAllText(ConfigPath, writer.ToString());
        }
        catch (Exception e)
        {
            return Result.Failure(Error.Create("SOURCE_CONFIG_WRITE_FAILED",
                $"Could not write {ConfigPath}: {e.Message}"));
        }

        return Result.Success();
    }

    /// <summary>
    /// Validates the source as it would read after the write. The settings are applied to a
    /// freshly loaded copy of the source, which is then checked with <see cref="SourceDefinition.Validate"/>.
    /// </summary>
    private Result ValidateMerged(string sourceName, SourceMonitoringSettings settings)
    {
        // Validation reloads the file from disk, not the edited node tree, so the checked values
        // and the written values only agree while ApplyTo and ApplyMonitoring treat the same
        // fields alike.
        var current = _loader.Load(ConfigPath).Sources
            .FirstOrDefault(s => string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase));

        if (current is null)
            return Result.Failure(Error.Create("SOURCE_NOT_FOUND", $"Source '{sourceName}' is not in {ConfigPath}."));

        settings.ApplyTo(current);

        var problems = current.Validate();
        return problems.Count == 0
            ? Result.Success()
            : Result.Failure(Error.Create("SOURCE_CONFIG_INVALID", string.Join("; ", problems)));
    }

    private Result<YamlMappingNode> LocateSourceNode(YamlStream document, string sourceName)
    {
        // Only the first YAML document is edited; any further documents in the stream are saved
        // back unchanged.
        if (document.Documents.Count == 0 || document.Documents[0].RootNode is not YamlMappingNode root)
            return Result<YamlMappingNode>.Failure(Error.Create("SOURCE_CONFIG_UNSUPPORTED_SHAPE",
                $"{ConfigPath} is not a YAML mapping with a top-level 'sources:' list."));

        if (!root.Children.TryGetValue(new YamlScalarNode("sources"), out var sources))
        {
            // A 'loft:' root without 'sources:' gets a hint pointing to the service-mode editor
            // instead of a bare shape error.
            var serviceMode = root.Children.ContainsKey(new YamlScalarNode("loft")) ? " It looks like a service-mode config (a 'loft:' envelope); edit that file with 'belrorex loft service' instead." : string.Empty;
            return Result<YamlMappingNode>.Failure(Error.Create("SOURCE_CONFIG_UNSUPPORTED_SHAPE",
                $"{ConfigPath} has no top-level 'sources:' list.{serviceMode}"));
        }

        if (sources is not YamlSequenceNode list)
            return Result<YamlMappingNode>.Failure(Error.Create("SOURCE_CONFIG_UNSUPPORTED_SHAPE",
                $"The 'sources:' key in {ConfigPath} is not a list."));

        // Entries that are not mappings are skipped, and the first case-insensitive name match
        // wins, so a later duplicate name is never edited.
        foreach (var child in list.Children.OfType<YamlMappingNode>())
        {
            if (child.Children.TryGetValue(new YamlScalarNode("name"), out var name) &&
                name is YamlScalarNode nameScalar &&
                string.Equals(nameScalar.Value, sourceName, StringComparison.OrdinalIgnoreCase))
                return Result<YamlMappingNode>.Success(child);
        }

        return Result<YamlMappingNode>.Failure(Error.Create("SOURCE_NOT_FOUND",
            $"Source '{sourceName}' is not in {ConfigPath}."));
    }

    /// <summary>The keys this editor owns. A blank value removes the key.</summary>
    private static readonly string[] MonitoringKeys =
    [
        "validation_mode",
        "profile",
        "alert_on_warnings",
        "silence_threshold",
        "expect_first_message_within",
        "quiet_hours",
        "track_order_linkage",
        "verify_identity",
        "mpi_endpoint",
        "mpi_timeout"
    ];

    /// <summary>
    /// A null or blank setting therefore removes the key instead of keeping its old value; callers
    /// must pass every value they want to keep.
    /// </summary>
    private static void ApplyMonitoring(YamlMappingNode source, SourceMonitoringSettings settings)
    {
        // Every owned key is removed first, so a blank setting drops the key and the keys that
        // are set again end up after the source's other keys.
        foreach (var key in MonitoringKeys)
            source.Children.Remove(new YamlScalarNode(key));

        Set(source, "validation_mode", settings.ValidationMode);
        Set(source, "profile", settings.Profile);
        Set(source, "alert_on_warnings", settings.AlertOnWarnings);
        Set(source, "silence_threshold", settings.SilenceThreshold);
        Set(source, "expect_first_message_within", settings.ExpectFirstMessageWithin);
        Set(source, "quiet_hours", settings.QuietHours);
        Set(source, "track_order_linkage", settings.TrackOrderLinkage);
        Set(source, "verify_identity", settings.VerifyIdentity);
        Set(source, "mpi_endpoint", settings.MpiEndpoint);
        Set(source, "mpi_timeout", settings.MpiTimeout);
    }

    private static void Set(YamlMappingNode source, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        // Values are trimmed, so "  5m " is stored as "5m".
        source.Children[new YamlScalarNode(key)] = new YamlScalarNode(value.Trim());
    }

    private static void Set(YamlMappingNode source, string key, bool? value)
    {
        if (value is null)
            return;

        // Booleans are written lower-case and unquoted.
        source.Children[new YamlScalarNode(key)] = new YamlScalarNode(value.Value ? "true" : "false")
        {
            Style = ScalarStyle.Plain
        };
    }
}
