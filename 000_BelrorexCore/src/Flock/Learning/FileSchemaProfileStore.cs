using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Flock.Learning;

/// <summary>Keeps learned profiles as JSON files, one a profile (<c>&lt;name&gt;.json</c>), in a folder.</summary>
public sealed class FileSchemaProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;

    /// <summary>Uses <paramref name="directory"/>, created on the first save.</summary>
    public FileSchemaProfileStore(string directory) => _directory = directory;

    public async Task SaveAsync(SchemaProfile profile, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        var path = PathOf(profile.Name);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, profile, JsonOptions, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The profile stored under <paramref name="name"/>, or a NOT_FOUND failure.</summary>
    public async Task<Result<SchemaProfile>> LoadAsync(string name, CancellationToken cancellationToken = default)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
            return Result<SchemaProfile>.Failure(Error.Create("NOT_FOUND", $"No learned profile is named '{name}'."));

        await using var stream = File.OpenRead(path);
        var profile = await JsonSerializer.DeserializeAsync<SchemaProfile>(stream, JsonOptions, cancellationToken);
        return profile is null
            ? Result<SchemaProfile>.Failure(Error.Create("PROFILE_ERROR", $"The profile file for '{name}' is empty."))
            : Result<SchemaProfile>.Success(profile);
    }

    /// <summary>Every stored profile in brief, newest first.</summary>
    public async Task<IReadOnlyList<ProfileSummary>> ListAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_directory))
            return [];

        var summaries = new List<ProfileSummary>();
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            await using var stream = File.OpenRead(path);
            var profile = await JsonSerializer.DeserializeAsync<SchemaProfile>(stream, JsonOptions, cancellationToken);
            if (profile is not null)
                summaries.Add(new ProfileSummary(profile.Name, profile.Tables.Count, profile.Tables.Sum(t => (long)t.SampledRows), profile.CreatedAtUtc));
        }

        return summaries.OrderByDescending(s => s.CreatedAt).ToList();
    }

    private string PathOf(string name) => Path.Combine(_directory, FlockPaths.SafeFileName(name) + ".json");
}
