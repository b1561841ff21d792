using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>
/// The IGs named in the shipped catalog (<c>conform-ig-catalog.json</c>). An IG is installed when
/// its definition file is found: first in the IG directory given, else among the shipped data.
/// </summary>
public sealed class FhirIGService : IFhirIGService
{
    private const string CatalogFile = "conform-ig-catalog.json";

    private readonly IReadOnlyList<string> _knownKeys;
    private readonly Dictionary<string, FhirIgDefinition> _installed;

    /// <summary>Reads the catalog and every installed IG definition.</summary>
    /// <param name="igDirectory">A directory holding further or newer IG definition files; null for the shipped ones only.</param>
    public FhirIGService(string? igDirectory = null)
    {
        using var catalogStream = ReferenceDataJson.Open(CatalogFile);
        var catalog = JsonSerializer.Deserialize<IgCatalog>(catalogStream, ReferenceDataJson.Options)
            ?? throw new InvalidOperationException($"The IG catalog '{CatalogFile}' is empty.");

        _knownKeys = catalog.Igs.Select(i => i.Key).ToArray();
        DefaultIGKey = catalog.Default;
        _installed = new Dictionary<string, FhirIgDefinition>(StringComparer.Ordinal);

        foreach (var entry in catalog.Igs)
        {
            var definition = ReadDefinition(entry.File, igDirectory);
            if (definition is not null)
            {
                _installed[entry.Key] = definition;
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> KnownIGKeys => _knownKeys;

    /// <inheritdoc />
    public string DefaultIGKey { get; }

    /// <inheritdoc />
    public bool IsIGInstalled(string key) => _installed.ContainsKey(key);

    /// <inheritdoc />
    public FhirIgDefinition? GetIG(string key) => _installed.GetValueOrDefault(key);

    /// <inheritdoc />
    public FhirIgProfile? FindProfile(string profileUrl) =>
        _installed.Values.Select(ig => ig.FindProfile(profileUrl)).FirstOrDefault(p => p is not null);

    /// <inheritdoc />
    public IReadOnlyList<IgVersionStamp> ResolveStampsForProfiles(IEnumerable<string?> profileUrls)
    {
        var urls = profileUrls
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => FhirIgProfile.Canonical(u!))
            .ToHashSet(StringComparer.Ordinal);

        // Catalog order, so the stamps come out the same way every time.
        return _knownKeys
            .Where(_installed.ContainsKey)
            .Select(k => _installed[k])
            .Where(ig => ig.Profiles.Any(p => urls.Contains(p.Url)))
            .Select(ig => new IgVersionStamp(ig.Key, ig.Name, ig.Version))
            .ToArray();
    }

    private static FhirIgDefinition? ReadDefinition(string fileName, string? igDirectory)
    {
        if (igDirectory is not null)
        {
            var path = Path.Combine(igDirectory, fileName);
            if (File.Exists(path))
            {
                using var file = File.OpenRead(path);
                return JsonSerializer.Deserialize<FhirIgDefinition>(file, ReferenceDataJson.Options);
            }
        }

        using var shipped = typeof(FhirIGService).Assembly.GetManifestResourceStream("Belrorex.Core.Data." + fileName);
        return shipped is null
            ? null
            : JsonSerializer.Deserialize<FhirIgDefinition>(shipped, ReferenceDataJson.Options);
    }

    private sealed record IgCatalog(string Default, IReadOnlyList<IgCatalogEntry> Igs);

    private sealed record IgCatalogEntry(string Key, string File);
}
