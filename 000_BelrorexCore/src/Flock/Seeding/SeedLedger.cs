using System.Text.Json;
using Npgsql;

namespace Belrorex.Flock.Seeding;

/// <summary>
/// Remembers, per target database, the key of every row a seed wrote, so cleanup deletes those rows
/// and no others. One JSON file a target (<c>&lt;host&gt;_&lt;port&gt;_&lt;database&gt;.json</c>) in a folder.
/// </summary>
public sealed class SeedLedger
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;

    public SeedLedger(string directory) => _directory = directory;

    /// <summary>The seeds written to the target of <paramref name="connectionString"/>, oldest first.</summary>
    public async Task<List<SeedLedgerRun>> ReadAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        var path = PathOf(connectionString);
        if (!File.Exists(path))
            return [];

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<SeedLedgerRun>>(stream, JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>Adds <paramref name="run"/> to the target's ledger.</summary>
    public async Task AppendAsync(string connectionString, SeedLedgerRun run, CancellationToken cancellationToken = default)
    {
        var runs = await ReadAsync(connectionString, cancellationToken);
        runs.Add(run);
        await WriteAsync(connectionString, runs, cancellationToken);
    }

    /// <summary>Forgets every seed of the target.</summary>
    public void Clear(string connectionString)
    {
        var path = PathOf(connectionString);
        if (File.Exists(path))
            File.Delete(path);
    }

    private async Task WriteAsync(string connectionString, List<SeedLedgerRun> runs, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        var path = PathOf(connectionString);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, runs, JsonOptions, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    private string PathOf(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var name = $"{builder.Host}_{builder.Port}_{builder.Database}".ToLowerInvariant();
        return Path.Combine(_directory, FlockPaths.SafeFileName(name) + ".json");
    }
}
