namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Persists a stable per-installation device ID to SQLite.
/// Uses the existing sync_state key-value table (no new tables needed).
/// </summary>
public sealed class DeviceIdentityProvider : IDeviceIdentityProvider
{
    private const string SyncStateKey = "device_id";
    private readonly UsageMeteringDb _db;
    private string? _cached;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Initializes the device identity provider.
    /// </summary>
    public DeviceIdentityProvider(UsageMeteringDb db) => _db = db;

    /// <summary>
    /// Gets the stored device ID, generating and persisting a new GUID on first call.
    /// The ID is cached in memory after the first read. Thread-safe via an internal lock.
    /// </summary>
    public async Task<string> GetDeviceIdAsync()
    {
        // This fast path skips the lock once an id is cached. After that the cached value is
        // returned for the life of the instance.
        if (_cached is not null) return _cached;

        // The lock serializes the first read or generation, so concurrent first callers cannot
        // create two different GUIDs.
        await _lock.WaitAsync();
        try
        {
            // Double-check after acquiring lock — another thread may have completed the read.
            if (_cached is not null) return _cached;

            await using var connection = await _db.OpenConnectionAsync();

            // Check if we already have a persisted device ID.
            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM sync_state WHERE key = @k";
                cmd.Parameters.AddWithValue("@k", SyncStateKey);
                // A null, empty or whitespace value counts as missing, and a new id replaces it.
                if (await cmd.ExecuteScalarAsync() is string stored && !string.IsNullOrWhiteSpace(stored))
                {
                    _cached = stored;
                    return _cached;
                }
            }

            // Generate a new device ID on first access and persist it.
            _cached = Guid.NewGuid().ToString();

            await using (var cmd = connection.CreateCommand())
            {
                // INSERT OR REPLACE also overwrites a blank row already stored under device_id.
                cmd.CommandText = "INSERT OR REPLACE INTO sync_state (key, value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", SyncStateKey);
                cmd.Parameters.AddWithValue("@v", _cached);
                await cmd.ExecuteNonQueryAsync();
            }

            return _cached;
        }
        finally
        {
            // The lock is released in finally so a failed database call cannot leave later callers
            // blocked.
            _lock.Release();
        }
    }
}
