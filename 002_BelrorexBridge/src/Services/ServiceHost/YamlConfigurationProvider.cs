using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Configuration;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Reads Belrorex Loft service configuration from a YAML file with environment variable
/// substitution. Supports ${ENV_VAR} syntax for any string value.
/// </summary>
public static class YamlConfigurationProvider
{
    /// <summary>
    /// The name is everything up to the first closing brace. Nested references and default values
    /// are not supported.
    /// </summary>
    private static readonly Regex EnvVarPattern = new(@"\$\{([^}]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Loads <see cref="ServiceHostConfig"/> from the specified YAML file path.
    /// Missing file is treated as optional — returns default config.
    /// </summary>
    public static ServiceHostConfig Load(string path, bool optional = true)
    {
        // With optional left true, a missing file yields defaults: health port 5050, no sources
        // and no alert channels.
        if (!File.Exists(path))
        {
            if (optional)
            {
                return new ServiceHostConfig();
            }

            throw new FileNotFoundException($"Required configuration file not found: {path}", path);
        }

        var yaml = File.ReadAllText(path);
        // Values are spliced into the raw text before parsing. A value containing a colon, quote
        // or line break is therefore read as YAML, not as a literal string.
        var substituted = SubstituteEnvVars(yaml);
        return ParseYaml(substituted);
    }

    internal static string SubstituteEnvVars(string yaml) =>
        EnvVarPattern.Replace(yaml, m =>
        {
            var varName = m.Groups[1].Value;
            // An unset variable leaves "${NAME}" in place, so an unset ${SMTP_PASS} becomes the
            // literal password "${SMTP_PASS}". A variable that is set but empty substitutes an
            // empty string.
            return Environment.GetEnvironmentVariable(varName) ?? m.Value;
        });

    private static ServiceHostConfig ParseYaml(string yaml)
    {
        var config = new ServiceHostConfig();

        try
        {
            // Build document as a dictionary of dot-separated paths -> values
            // Handles nested keys such as loft:log:path or loft:listeners:0:type
            var lines = yaml.Split('\n');
            // Splitting on '\n' leaves a trailing '\r' on CRLF files. The Trim calls in the
            // scanner remove it from keys and values.
            var sections = ParseSections(lines);

            ApplyLoftSection(config, sections);

            // Extract the `sources:` block via dedented text and hand it to the source loader;
            // fall back to the legacy listeners when there is none.
            ApplySources(config, lines, sections);
        }
        catch (Exception ex)
        {
            // Any parse failure surfaces as one exception type, with the original kept as
            // InnerException.
            throw new InvalidOperationException(
                $"Failed to parse YAML configuration: {ex.Message}", ex);
        }

        return config;
    }

    private static Dictionary<string, string> ParseSections(string[] lines)
    {
        // Return a flat dictionary of "path:to:key" -> "value"
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The stack holds the chain of open mapping keys with their indents. "loft:", then "
        // log:", then "    path: /x" yields "loft:log:path" = "/x".
        var indentStack = new Stack<(string Key, int Indent)>();

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Only whole-line comments are skipped. In "key: value # note" the "# note" stays part
            // of the value.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            // Indent counts leading whitespace characters, so a tab counts as one column.
            var indent = line.Length - line.TrimStart().Length;
            var trimmed = line.Trim();

            // List item (- key: value or - value)
            if (trimmed.StartsWith("- "))
            {
                var itemContent = trimmed[2..].Trim();
                // A dash line neither pushes nor pops the stack, so the item belongs to the most
                // recent key line.
                var path = GetCurrentPath(indentStack);

                // Track list index by counting previous entries at this path
                var listCountKey = path + ":_list";
                // The item counter lives in the same dictionary. After three items under
                // loft:alerting:channels, "loft:alerting:channels:_list" is "3" and the items are
                // indexed 0 to 2.
                result.TryGetValue(listCountKey, out var countStr);
                var idx = int.TryParse(countStr, out var parsed) ? parsed : 0;

                // Handle "- type: directory" style list items
                if (itemContent.Contains(':'))
                {
                    var colonIdx = itemContent.IndexOf(':');
                    var subKey = itemContent[..colonIdx].Trim();
                    // A value on the dash line is stored even when empty. Follow-on lines drop
                    // empty values.
                    var subVal = itemContent[(colonIdx + 1)..].Trim().Trim('"', '\'');
                    result[$"{path}:{idx}:{subKey}"] = subVal;
                }
                else if (!string.IsNullOrWhiteSpace(itemContent))
                {
                    result[$"{path}:{idx}"] = itemContent.Trim('"', '\'');
                }

                // Collect follow-on lines with deeper indent
                var expectedItemIndent = indent + 2;
                // Follow-on lines are consumed here and i advances past them, so the outer loop
                // does not read them again as mapping keys.
                for (var j = i + 1; j < lines.Length; j++)
                {
                    var next = lines[j];
                    if (string.IsNullOrWhiteSpace(next) || next.TrimStart().StartsWith('#'))
                    {
                        continue;
                    }

                    var nextIndent = next.Length - next.TrimStart().Length;
                    // A line at or left of the dash ends the current item.
                    if (nextIndent <= indent)
                    {
                        break;
                    }

                    var nextTrimmed = next.Trim();
                    if (nextTrimmed.StartsWith("- "))
                    {
                        // On a nested dash, i is set one line back so the outer loop's increment
                        // lands on that dash line.
                        i = j - 1;
                        break;
                    }

                    if (nextTrimmed.Contains(':'))
                    {
                        var ci = nextTrimmed.IndexOf(':');
                        var k = nextTrimmed[..ci].Trim();
                        var v = nextTrimmed[(ci + 1)..].Trim().Trim('"', '\'');
                        if (!string.IsNullOrEmpty(v))
                        {
                            // Follow-on keys are flattened one level. "url: x" under item 0
                            // becomes "<path>:0:url".
                            result[$"{path}:{idx}:{k}"] = v;
                        }
                    }

                    i = j;
                }

                // The counter rises once per dash line, whether or not the item produced any keys.
                result[listCountKey] = (idx + 1).ToString();
                continue;
            }

            // Key: value pair
            if (trimmed.Contains(':'))
            {
                var colonIdx = trimmed.IndexOf(':');
                var key = trimmed[..colonIdx].Trim();
                var value = trimmed[(colonIdx + 1)..].Trim().Trim('"', '\'');

                // Pop the indent stack if we've dedented
                while (indentStack.Count > 0 && indentStack.Peek().Indent >= indent)
                {
                    indentStack.Pop();
                }

                indentStack.Push((key, indent));

                // A key with no value, such as a section header, is pushed but not stored. Only
                // leaves get entries.
                if (!string.IsNullOrEmpty(value))
                {
                    // A repeated path overwrites the earlier value, so the last occurrence wins.
                    result[GetCurrentPath(indentStack)] = value;
                }
            }
        }

        return result;
    }

    private static string GetCurrentPath(Stack<(string Key, int Indent)> path)
    {
        if (path.Count == 0)
        {
            // List items with no enclosing key get an empty path, giving keys such as ":0:type".
            return string.Empty;
        }

        // A stack enumerates top first, so reversing gives root-to-leaf order.
        var parts = path.Reverse().Select(p => p.Key);
        return string.Join(":", parts);
    }

    private static void ApplyLoftSection(ServiceHostConfig config, Dictionary<string, string> sections)
    {
        // Lookups ignore case because of the dictionary's comparer.
        if (sections.TryGetValue("loft:license_key", out var licenseKey))
        {
            config.LicenseKey = licenseKey;
        }

        // A non-numeric or out-of-range port keeps the default 5050 without a warning.
        if (sections.TryGetValue("loft:health_port", out var healthPortStr) &&
            int.TryParse(healthPortStr, out var healthPort))
        {
            config.HealthPort = healthPort;
        }

        // Log settings
        if (sections.TryGetValue("loft:log:path", out var logPath))
        {
            config.Log.Path = logPath;
        }

        if (sections.TryGetValue("loft:log:rotation", out var rotation))
        {
            config.Log.Rotation = rotation;
        }

        if (sections.TryGetValue("loft:log:retention_days", out var retentionDays) &&
            int.TryParse(retentionDays, out var retention))
        {
            config.Log.RetentionDays = retention;
        }

        if (sections.TryGetValue("loft:log:format", out var logFormat))
        {
            config.Log.Format = logFormat;
        }

        if (sections.TryGetValue("loft:log:max_file_size_mb", out var maxSize) &&
            int.TryParse(maxSize, out var maxSizeMb))
        {
            config.Log.MaxFileSizeMb = maxSizeMb;
        }

        // loft.alerting.channels — list of alert destinations registered at startup.
        if (sections.TryGetValue("loft:alerting:channels:_list", out var channelCountStr) &&
            int.TryParse(channelCountStr, out var channelCount))
        {
            // Channels are rebuilt index by index. An item with no type keeps the "webhook"
            // default.
            for (var i = 0; i < channelCount; i++)
            {
                var channel = new AlertChannelConfig();
                if (sections.TryGetValue($"loft:alerting:channels:{i}:type", out var type))
                {
                    channel.Type = type;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:name", out var name))
                {
                    channel.Name = name;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:url", out var url))
                {
                    channel.Url = url;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:routing_key", out var routingKey))
                {
                    channel.RoutingKey = routingKey;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:smtp_host", out var smtpHost))
                {
                    channel.SmtpHost = smtpHost;
                }

                // A smtp_port that does not parse keeps 587.
                if (sections.TryGetValue($"loft:alerting:channels:{i}:smtp_port", out var smtpPortStr)
                    && int.TryParse(smtpPortStr, out var smtpPort))
                {
                    channel.SmtpPort = smtpPort;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:from", out var from))
                {
                    channel.From = from;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:to", out var to))
                {
                    channel.To = to;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:username", out var username))
                {
                    channel.Username = username;
                }

                if (sections.TryGetValue($"loft:alerting:channels:{i}:password", out var password))
                {
                    channel.Password = password;
                }

                // bool.TryParse accepts only "true" or "false" in any case. "yes" or "1" leave
                // UseTls at true.
                if (sections.TryGetValue($"loft:alerting:channels:{i}:use_tls", out var useTlsStr)
                    && bool.TryParse(useTlsStr, out var useTls))
                {
                    channel.UseTls = useTls;
                }

                config.Alerting.Channels.Add(channel);
            }
        }
    }

    /// <summary>
    /// Extracts the <paramref name="child"/> sub-tree of the top-level <paramref name="parent"/>
    /// section, dedented so the standard YAML loaders can parse it verbatim.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the section is absent or has no entries.
    /// </remarks>
    private static string? ExtractDedentedBlock(string[] lines, string parent, string child)
    {
        // -1 means "not found yet".
        var parentIndent = -1;
        var childIndent = -1;
        var first = -1;
        // Smallest indent among the block's non-comment lines; the block is dedented by it.
        var dedent = int.MaxValue;
        // end defaults to the file length, so a block that runs to the end of the file is taken
        // whole.
        var end = lines.Length;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            var indent = line.Length - line.TrimStart().Length;
            var trimmed = line.Trim();

            if (parentIndent < 0)
            {
                // Top-level section keys sit at column zero in this file.
                if (trimmed.StartsWith(parent + ":") && indent == 0)
                {
                    parentIndent = indent;
                }

                continue;
            }

            if (childIndent < 0)
            {
                // The first non-comment line not indented past the parent means the parent closed
                // without the child key.
                if (indent <= parentIndent)
                {
                    return null; // The parent ends before the child — no such block.
                }

                // The child key must have nothing after its colon. An inline value such as
                // "sources: []" is not taken as the block, so the result is null unless a later
                // line matches.
                if (trimmed.StartsWith(child + ":") &&
                    string.IsNullOrWhiteSpace(trimmed[(child.Length + 1)..]))
                {
                    childIndent = indent;
                    first = i + 1;
                }

                continue;
            }

            // The block ends at the first non-comment line at or left of the child key, except a
            // sequence dash at the child key's indent. Comment lines at any indent do not end it.
            if (indent < childIndent ||
                (indent == childIndent && !(trimmed.StartsWith("- ") || trimmed == "-")))
            {
                end = i;
                break;
            }

            dedent = Math.Min(dedent, indent);
        }

        if (first < 0)
        {
            return null;
        }

        var body = new List<string>();
        for (var i = first; i < end; i++)
        {
            // The '\r' left by splitting CRLF text on '\n' is removed here.
            var line = lines[i].TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Lines are dedented by the block's smallest entry indent. With entries at 4, "
            // - name: a" becomes "- name: a", and less indented lines are trimmed entirely.
            var lineIndent = line.Length - line.TrimStart().Length;
            body.Add(lineIndent >= dedent
                ? line[dedent..]
                : line.TrimStart());
        }

        // A block holding only blank lines counts as absent.
        return body.Count == 0 ? null : string.Join('\n', body);
    }

    private static void ApplySources(
        ServiceHostConfig config,
        string[] lines,
        Dictionary<string, string> sections)
    {
        // A loft.sources block takes precedence. Legacy listeners are read only when it is absent
        // or empty.
        var sourcesYaml = ExtractDedentedBlock(lines, "loft", "sources");
        if (sourcesYaml is not null)
        {
            // The source loader handles envelope shape and field mapping; it expects the
            // block under a top-level `sources:` key.
            var sourceLoader = new YamlSourceConfigurationLoader(NullLogger<YamlSourceConfigurationLoader>.Instance);
            config.Sources = sourceLoader.Parse("sources:\n" + sourcesYaml);
            return;
        }

        // The loft:listeners legacy key is a YAML *sequence*, which the flat scanner keys as
        // loft:listeners:<idx>:<field> inside sections, with the item count under
        // loft:listeners:_list. Map it to typed source definitions here.
        config.Sources.Sources = MapLegacyListeners(sections);
    }

    /// <summary>
    /// Maps the legacy top-level <c>loft:listeners</c> sequence onto typed source
    /// definitions. <c>directory</c> becomes a <c>file_watcher</c> source and
    /// <c>mllp</c> becomes an <c>mllp</c> source; other listener types are skipped.
    /// </summary>
    private static List<Belrorex.Loft.Configuration.SourceDefinition> MapLegacyListeners(
        Dictionary<string, string> sections)
    {
        var definitions = new List<Belrorex.Loft.Configuration.SourceDefinition>();

        // A missing or non-numeric count yields an empty list, which still replaces
        // config.Sources.Sources.
        if (!sections.TryGetValue("loft:listeners:_list", out var countStr) ||
            !int.TryParse(countStr, out var count))
        {
            return definitions;
        }

        for (var i = 0; i < count; i++)
        {
            // An absent key leaves type null, which matches neither branch below, so the item is
            // skipped.
            sections.TryGetValue($"loft:listeners:{i}:type", out var type);
            sections.TryGetValue($"loft:listeners:{i}:profile", out var profile);

            // The profile doubles as the source name. Unnamed listeners get "listener-{i}", so the
            // third one is "listener-2".
            var name = string.IsNullOrWhiteSpace(profile) ? $"listener-{i}" : profile;

            if (string.Equals(type, "directory", StringComparison.OrdinalIgnoreCase))
            {
                sections.TryGetValue($"loft:listeners:{i}:path", out var path);
                definitions.Add(new Belrorex.Loft.Configuration.SourceDefinition
                {
                    Name = name,
                    Type = "file_watcher",
                    Path = path,
                });
            }
            else if (string.Equals(type, "mllp", StringComparison.OrdinalIgnoreCase))
            {
                // The port stays null when it is absent or not an integer.
                int? port = null;
                if (sections.TryGetValue($"loft:listeners:{i}:port", out var portStr)
                    && int.TryParse(portStr, out var parsedPort))
                {
                    port = parsedPort;
                }

                definitions.Add(new Belrorex.Loft.Configuration.SourceDefinition
                {
                    Name = name,
                    Type = "mllp",
                    Port = port,
                });
            }
        }

        return definitions;
    }
}
