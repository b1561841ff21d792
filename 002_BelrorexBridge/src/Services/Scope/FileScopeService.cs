using System.Text.Json;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Services.Scope;

/// <summary>
/// <see cref="IScopeService"/> over one JSON file (<c>scope-preferences.json</c>, user id →
/// preferences) in a given folder.
/// </summary>
public sealed class FileScopeService : IScopeService
{
    private const string FileName = "scope-preferences.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileScopeService(string directory) => _directory = directory;

    public async Task<ScopeMeResponse> GetMeAsync(string userId, string? email, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var saved = (await ReadAsync(cancellationToken)).GetValueOrDefault(userId);
            return new ScopeMeResponse
            {
                UserId = userId,
                Email = email,
                DefaultFacilityId = saved?.DefaultFacilityId,
                LastProduct = saved?.LastProduct,
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<bool> SetDefaultFacilityAsync(string userId, string facilityId, CancellationToken cancellationToken = default) =>
        UpdateAsync(userId, p => p with { DefaultFacilityId = facilityId }, cancellationToken);

    public Task<bool> SetLastProductAsync(string userId, string product, CancellationToken cancellationToken = default) =>
        UpdateAsync(userId, p => p with { LastProduct = product }, cancellationToken);

    private async Task<bool> UpdateAsync(string userId, Func<Preferences, Preferences> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync(cancellationToken);
            all[userId] = change(all.GetValueOrDefault(userId) ?? new Preferences(null, null));
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, FileName);
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(all, JsonOptions), cancellationToken);
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, Preferences>> ReadAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_directory, FileName);
        if (!File.Exists(path)) return new Dictionary<string, Preferences>(StringComparer.Ordinal);
        await using var stream = File.OpenRead(path);
        var read = await JsonSerializer.DeserializeAsync<Dictionary<string, Preferences>>(stream, JsonOptions, cancellationToken);
        return new Dictionary<string, Preferences>(read ?? [], StringComparer.Ordinal);
    }

    private sealed record Preferences(string? DefaultFacilityId, string? LastProduct);
}
