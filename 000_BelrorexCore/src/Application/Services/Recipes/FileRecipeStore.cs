using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Recipes;
using Belrorex.Core.Domain.Recipes;

namespace Belrorex.Core.Application.Services.Recipes;

/// <summary>
/// <see cref="IRecipeStore"/> under one root folder: vendor profiles in <c>configs/local/shared</c>,
/// conform endpoint sets in <c>configs/conform/shared</c>, workflows in <c>workflows/shared</c>,
/// population configs in <c>flock/configs</c> (where the population config store reads them),
/// engagement packs in <c>engagements/shared</c>, manifests in <c>recipes</c>, and the provenance
/// record in <c>recipes/provenance.json</c>.
/// </summary>
public sealed class FileRecipeStore : IRecipeStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _root;
    private readonly object _gate = new();

    public FileRecipeStore(string root) => _root = root;

    public string GetSharedProfilePath(string name) => PathIn(Path.Combine("configs", "local", "shared"), name + ".json");

    public string GetSharedWorkflowPath(string name) => PathIn(Path.Combine("workflows", "shared"), name + ".json");

    public string GetSharedConformPath(string name) => PathIn(Path.Combine("configs", "conform", "shared"), name + ".json");

    public string GetSharedFlockPath(string name) => PathIn(Path.Combine("flock", "configs"), name + ".json");

    public string GetSharedEngagementPath(string name) => PathIn(Path.Combine("engagements", "shared"), name + ".json");

    public string GetManifestPath(string name) => PathIn("recipes", name + ".manifest.json");

    public void RecordProvenance(string path, string recipeId, string? forkedFrom)
    {
        lock (_gate)
        {
            var full = Path.GetFullPath(path);
            var records = Read().Where(r => !string.Equals(r.Path, full, StringComparison.Ordinal)).ToList();
            records.Add(new RecipeProvenanceRecord { Path = full, RecipeId = recipeId, ForkedFrom = forkedFrom, InstalledAt = DateTime.UtcNow });
            var file = ProvenancePath();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(records, JsonOptions));
            File.Move(file + ".tmp", file, overwrite: true);
        }
    }

    public IReadOnlyList<RecipeProvenanceRecord> ListProvenance()
    {
        lock (_gate)
        {
            return Read().Where(r => File.Exists(r.Path)).ToList();
        }
    }

    private List<RecipeProvenanceRecord> Read()
    {
        var file = ProvenancePath();
        return File.Exists(file)
            ? JsonSerializer.Deserialize<List<RecipeProvenanceRecord>>(File.ReadAllText(file), JsonOptions) ?? []
            : [];
    }

    private string ProvenancePath() => Path.Combine(_root, "recipes", "provenance.json");

    private string PathIn(string folder, string fileName)
    {
        var directory = Path.Combine(_root, folder);
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, fileName);
    }
}
