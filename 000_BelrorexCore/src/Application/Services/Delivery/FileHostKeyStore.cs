using Belrorex.Core.Application.Interfaces.Delivery;

namespace Belrorex.Core.Application.Services.Delivery;

/// <summary>
/// Host-key store kept in a text file, one <c>host:port fingerprint</c> line per host.
/// The default file is <c>~/.belrorex/loft/known_hosts</c>.
/// </summary>
public sealed class FileHostKeyStore : IHostKeyStore
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <param name="storagePath">The file to use; null for the default location.</param>
    public FileHostKeyStore(string? storagePath = null)
    {
        _path = storagePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "known_hosts");
    }

    /// <inheritdoc />
    public string? GetFingerprint(string host, int port)
    {
        lock (_gate)
        {
            return ReadAll().TryGetValue(Key(host, port), out var fingerprint) ? fingerprint : null;
        }
    }

    /// <inheritdoc />
    public void SaveFingerprint(string host, int port, string fingerprint)
    {
        lock (_gate)
        {
            var entries = ReadAll();
            entries[Key(host, port)] = fingerprint;
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllLines(_path, entries.Select(e => $"{e.Key} {e.Value}"));
        }
    }

    private Dictionary<string, string> ReadAll()
    {
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_path))
            return entries;

        foreach (var line in File.ReadAllLines(_path))
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && !parts[0].StartsWith('#'))
                entries[parts[0]] = parts[1].Trim();
        }

        return entries;
    }

    private static string Key(string host, int port) => $"{host}:{port}";
}
