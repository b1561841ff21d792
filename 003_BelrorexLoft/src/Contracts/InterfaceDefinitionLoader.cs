/*
 * Turns a YAML interface contract, read from a file or passed as text, into an
 * InterfaceDefinition. The YAML is first deserialized into the private raw classes, then checked
 * for an id and filled with defaults for format, version and contract options. The correlation
 * section is converted last, with each locator entry mapped to a CorrelationKeyLocator.
 * LoadFromFile only checks the path and reads the text before handing it to LoadFromYaml.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Parses YAML files declaring a Belrorex Loft interface contract.
/// </summary>
public sealed class InterfaceDefinitionLoader
{
    private readonly IDeserializer _deserializer;

    public InterfaceDefinitionLoader()
    {
        // The underscored convention maps snake_case keys such as learning_threshold onto the
        // properties, and unknown keys are skipped instead of failing the whole load.
        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
    }

    public InterfaceDefinition LoadFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path is required", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Interface definition file not found: {path}", path);
        }

        var yaml = File.ReadAllText(path);
        return LoadFromYaml(yaml);
    }

    public InterfaceDefinition LoadFromYaml(string yaml)
    {
        // An empty document deserializes to null, which is reported here instead of surfacing
        // later as a null reference.
        var raw = _deserializer.Deserialize<RawInterfaceYaml>(yaml)
            ?? throw new InvalidOperationException("Interface definition YAML is empty.");

        if (string.IsNullOrWhiteSpace(raw.Id))
        {
            throw new InvalidOperationException("Interface definition requires an 'id' field.");
        }

        // Format defaults to hl7v2 when missing or blank, and this resolved value, not the raw
        // one, decides the correlation default below.
        var format = string.IsNullOrWhiteSpace(raw.Format) ? "hl7v2" : raw.Format!;

        // Contract values fall back one by one, whether the block is absent or a single key is
        // omitted: threshold 500, auto-propose true and an empty Z-segment list.
        return new InterfaceDefinition
        {
            Id = raw.Id!,
            Format = format,
            Description = raw.Description,
            Version = string.IsNullOrWhiteSpace(raw.Version) ? "v1" : raw.Version!,
            Correlation = ResolveCorrelation(raw.Correlation, format),
            Contract = new InterfaceContractOptions
            {
                LearningThreshold = raw.Contract?.LearningThreshold ?? 500,
                AutoPropose = raw.Contract?.AutoPropose ?? true,
                ZSegmentsExpected = raw.Contract?.ZSegmentsExpected ?? new()
            }
        };
    }

    private static Belrorex.Loft.Correlation.CorrelationKeySpec ResolveCorrelation(
        RawCorrelation? raw,
        string format)
    {
        // Without a correlation block, an hl7v2 format in any letter case gets the built-in HL7 v2
        // spec, and other formats get an empty spec.
        if (raw is null)
        {
            return string.Equals(format, "hl7v2", StringComparison.OrdinalIgnoreCase)
                ? Belrorex.Loft.Correlation.CorrelationKeySpec.DefaultHl7V2
                : new Belrorex.Loft.Correlation.CorrelationKeySpec();
        }

        var additional = new Dictionary<string, Belrorex.Loft.Correlation.CorrelationKeyLocator>();
        if (raw.Additional is not null)
        {
            // Entries whose locator resolves to null are left out of the dictionary, not stored as
            // empty values.
            foreach (var (key, locator) in raw.Additional)
            {
                var resolved = ResolveLocator(locator);
                if (resolved.HasValue)
                {
                    additional[key] = resolved.Value;
                }
            }
        }

        return new Belrorex.Loft.Correlation.CorrelationKeySpec
        {
            Primary = ResolveLocator(raw.Primary),
            Patient = ResolveLocator(raw.Patient),
            Account = ResolveLocator(raw.Account),
            Additional = additional
        };
    }

    private static Belrorex.Loft.Correlation.CorrelationKeyLocator? ResolveLocator(RawLocator? raw)
    {
        if (raw is null)
        {
            return null;
        }

        // Sources are tried in a fixed order: path, then name with from db-column, then
        // metadata_key, then literal. An entry giving both path and literal yields an HL7 path
        // locator.
        if (!string.IsNullOrEmpty(raw.Path))
        {
            return Belrorex.Loft.Correlation.CorrelationKeyLocator.Hl7Path(raw.Path);
        }

        // A name counts only when from is db-column in any case. A name with another or no from
        // value falls through to the later checks.
        if (!string.IsNullOrEmpty(raw.Name) &&
            string.Equals(raw.From, "db-column", StringComparison.OrdinalIgnoreCase))
        {
            return Belrorex.Loft.Correlation.CorrelationKeyLocator.MetadataKey(raw.Name);
        }

        if (!string.IsNullOrEmpty(raw.MetadataKey))
        {
            return Belrorex.Loft.Correlation.CorrelationKeyLocator.MetadataKey(raw.MetadataKey);
        }

        if (!string.IsNullOrEmpty(raw.Literal))
        {
            return Belrorex.Loft.Correlation.CorrelationKeyLocator.Literal(raw.Literal);
        }

        return null;
    }

    /// <summary>
    /// Every property is nullable so that omitted YAML keys stay null and the defaults above can
    /// apply.
    /// </summary>
    private sealed class RawInterfaceYaml
    {
        public string? Id { get; set; }
        public string? Format { get; set; }
        public string? Description { get; set; }
        public string? Version { get; set; }
        public RawCorrelation? Correlation { get; set; }
        public RawContract? Contract { get; set; }
    }

    private sealed class RawCorrelation
    {
        public RawLocator? Primary { get; set; }
        public RawLocator? Patient { get; set; }
        public RawLocator? Account { get; set; }
        public Dictionary<string, RawLocator>? Additional { get; set; }
    }

    private sealed class RawLocator
    {
        public string? Format { get; set; }
        public string? Path { get; set; }
        public string? From { get; set; }
        public string? Name { get; set; }
        public string? MetadataKey { get; set; }
        public string? Literal { get; set; }
    }

    private sealed class RawContract
    {
        public int? LearningThreshold { get; set; }
        public bool? AutoPropose { get; set; }
        public List<string>? ZSegmentsExpected { get; set; }
    }
}
