using System.Text.Json;
using Belrorex.Bridge.Configuration;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// <see cref="IPersonaProfileStore"/> over JSON files, one a profile, in <c>personas/</c> under the
/// Bridge's data folder (<see cref="BridgeDataFolder.DataPath"/>).
/// </summary>
public sealed class PersonaProfileStore : IPersonaProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;

    public PersonaProfileStore(IConfiguration configuration) =>
        _directory = Path.Combine(BridgeDataFolder.DataPath(configuration), "personas");

    /// <inheritdoc />
    public async Task<IReadOnlyList<PersonaProfile>> ListAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_directory))
            return [];

        var profiles = new List<PersonaProfile>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            await using var stream = File.OpenRead(file);
            if (await JsonSerializer.DeserializeAsync<PersonaProfile>(stream, JsonOptions, ct) is { } profile)
                profiles.Add(profile);
        }
        return profiles;
    }

    /// <inheritdoc />
    public async Task<PersonaProfile?> GetAsync(string personaId, CancellationToken ct = default)
    {
        if (!IsValidId(personaId))
            return null;

        var path = PathOf(personaId);
        if (!File.Exists(path))
            return null;

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<PersonaProfile>(stream, JsonOptions, ct);
    }

    /// <inheritdoc />
    public async Task SaveAsync(PersonaProfile profile, CancellationToken ct = default)
    {
        if (!IsValidId(profile.Id))
            throw new ArgumentException($"'{profile.Id}' is not a valid persona id.", nameof(profile));

        Directory.CreateDirectory(_directory);
        await using var stream = File.Create(PathOf(profile.Id));
        await JsonSerializer.SerializeAsync(stream, profile, JsonOptions, ct);
    }

    /// <inheritdoc />
    public bool IsValidId(string personaId) =>
        !string.IsNullOrEmpty(personaId)
        && personaId.Length <= 128
        && personaId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private string PathOf(string personaId) => Path.Combine(_directory, personaId + ".json");
}
