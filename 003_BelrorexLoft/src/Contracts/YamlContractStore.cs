using YamlDotNet.Serialization;
using YamlDotNet.Serialization.Converters;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// File-backed <see cref="IContractStore"/>: one YAML document per contract version, at
/// <c>{root}/{interface id}/{version}.yaml</c>. Both names are escaped, so an interface id such as
/// <c>sap-idoc/MATMAS</c> stays one directory. Files are written whole through a temporary file.
/// </summary>
public sealed class YamlContractStore : IContractStore
{
    private const string Extension = ".yaml";
    private readonly string _root;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ISerializer _serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .WithTypeConverter(new DateTimeOffsetConverter())
        .Build();
    private readonly IDeserializer _deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .WithTypeConverter(new DateTimeOffsetConverter())
        .IgnoreUnmatchedProperties()
        .Build();

    public YamlContractStore(string root)
    {
        _root = root;
    }

    public async Task<InterfaceContract?> GetAsync(string interfaceId, string version, CancellationToken ct = default)
    {
        var path = Path.Combine(InterfaceDirectory(interfaceId), Escape(version) + Extension);
        return File.Exists(path) ? await ReadAsync(path, ct) : null;
    }

    public async Task SaveAsync(InterfaceContract contract, CancellationToken ct = default)
    {
        var directory = InterfaceDirectory(contract.InterfaceId);
        var path = Path.Combine(directory, Escape(contract.Version) + Extension);
        await _writeLock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(directory);
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, _serializer.Serialize(contract), ct);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<IReadOnlyList<InterfaceContract>> ListAsync(string interfaceId, CancellationToken ct = default)
    {
        var directory = InterfaceDirectory(interfaceId);
        if (!Directory.Exists(directory)) return [];
        var contracts = new List<InterfaceContract>();
        foreach (var file in Directory.EnumerateFiles(directory, "*" + Extension))
            contracts.Add(await ReadAsync(file, ct));
        return Oldest(contracts);
    }

    public async Task<IReadOnlyList<InterfaceContract>> FindAsync(ContractState state, CancellationToken ct = default)
    {
        if (!Directory.Exists(_root)) return [];
        var contracts = new List<InterfaceContract>();
        foreach (var file in Directory.EnumerateFiles(_root, "*" + Extension, SearchOption.AllDirectories))
        {
            var contract = await ReadAsync(file, ct);
            if (contract.State == state) contracts.Add(contract);
        }
        return Oldest(contracts);
    }

    public Task<IReadOnlyList<string>> ListInterfaceIdsAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_root)) return Task.FromResult<IReadOnlyList<string>>([]);
        IReadOnlyList<string> ids = Directory.EnumerateDirectories(_root)
            .Where(directory => Directory.EnumerateFiles(directory, "*" + Extension).Any())
            .Select(directory => Uri.UnescapeDataString(Path.GetFileName(directory)))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return Task.FromResult(ids);
    }

    /// <summary>Oldest first: by the time learning began, then by version.</summary>
    private static IReadOnlyList<InterfaceContract> Oldest(IEnumerable<InterfaceContract> contracts) =>
        contracts.OrderBy(c => c.LearningStartedAt).ThenBy(c => c.Version, StringComparer.Ordinal).ToList();

    private async Task<InterfaceContract> ReadAsync(string path, CancellationToken ct) =>
        _deserializer.Deserialize<InterfaceContract>(await File.ReadAllTextAsync(path, ct));

    private string InterfaceDirectory(string interfaceId) => Path.Combine(_root, Escape(interfaceId));

    private static string Escape(string name) => Uri.EscapeDataString(name);
}
