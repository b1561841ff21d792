using System.Text.Json;
using Belrorex.Core;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Flock.Core;

namespace Belrorex.Flock.SchemaLibrary;

/// <summary>
/// The schemas shipped with the engine: each an embedded <c>Data/flock-library-*.json</c> file
/// holding its description and DDL. Table and relationship counts are read from the DDL.
/// </summary>
public sealed class BuiltInSchemaLibrary : ISchemaLibrary
{
    private const string ResourcePrefix = "Belrorex.Core.Data.flock-library-";

    private static readonly Lazy<IReadOnlyList<Entry>> Entries = new(Load);

    public IReadOnlyList<LibrarySchemaInfo> ListSchemas() => Entries.Value.Select(e => e.Info).ToList();

    public Result<string> GetDdl(string name)
    {
        var entry = Entries.Value.FirstOrDefault(e => string.Equals(e.Info.Name, name, StringComparison.OrdinalIgnoreCase));
        return entry is null
            ? Result<string>.Failure(Error.Create("NOT_FOUND", $"The library has no schema named '{name}'. Known: {string.Join(", ", Entries.Value.Select(e => e.Info.Name))}."))
            : Result<string>.Success(entry.Ddl);
    }

    private static IReadOnlyList<Entry> Load()
    {
        var assembly = typeof(BuiltInSchemaLibrary).Assembly;
        var entries = new List<Entry>();
        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            var file = JsonSerializer.Deserialize<LibraryFile>(stream, ReferenceDataJson.Options)
                ?? throw new InvalidDataException($"The library schema file {resource} is empty.");
            var ddl = string.Join('\n', file.Ddl);
            var parsed = DdlSchemaParser.Parse(ddl, FlockProvider.Postgres);
            if (parsed.IsFailure)
                throw new InvalidDataException($"The library schema {file.Name} does not parse: {parsed.Error.Message}");

            entries.Add(new Entry(new LibrarySchemaInfo
            {
                Name = file.Name,
                DisplayName = file.DisplayName,
                Category = Enum.Parse<SchemaCategory>(file.Category, ignoreCase: true),
                Description = file.Description,
                TableCount = parsed.Value.Schema.Tables.Count,
                RelationshipCount = parsed.Value.Schema.Tables.Sum(t => t.ForeignKeys.Count),
                Version = file.Version,
                Tags = file.Tags,
            }, ddl));
        }

        return entries;
    }

    private sealed record Entry(LibrarySchemaInfo Info, string Ddl);

    private sealed record LibraryFile(string Name, string DisplayName, string Category, string Description, string Version, List<string> Tags, List<string> Ddl);
}
