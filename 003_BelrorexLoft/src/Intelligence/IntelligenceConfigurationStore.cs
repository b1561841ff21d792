/*
 * Keeps one IntelligenceConfiguration per interface id in an in-memory cache, optionally backed by
 * a SQLite table that stores each config as JSON. Reads check the cache, then the database, and
 * fall back to a shared default; writes update the cache first and then upsert the row.
 * InitializeAsync creates the table; before it runs, loads and saves throw inside their try
 * blocks, are logged as warnings, and reads return the default. With the parameterless constructor
 * SQLite is never touched and configs live only in the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Per-interface intelligence configuration (endpoints, AI toggles, thresholds).
/// </summary>
public sealed class IntelligenceConfigurationStore
{
    /// <summary>
    /// One shared instance handed to every interface with no stored config; it is never put in the
    /// cache, so a row saved later is still found.
    /// </summary>
    private static readonly IntelligenceConfiguration Default = new();
    private readonly string? _connectionString;
    private readonly ILogger<IntelligenceConfigurationStore>? _logger;
    private readonly ConcurrentDictionary<string, IntelligenceConfiguration> _cache = new();

    public IntelligenceConfigurationStore() { }

    public IntelligenceConfigurationStore(string connectionString, ILogger<IntelligenceConfigurationStore> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public IntelligenceConfiguration GetConfig(string interfaceId)
    {
        // A cache hit skips SQLite entirely, so a row changed in the database by anything other
        // than SetConfig on this instance is not seen after the first load.
        if (_cache.TryGetValue(interfaceId, out var cached))
            return cached;

        if (_connectionString is not null)
        {
            var loaded = LoadFromSqlite(interfaceId);
            // A null result (no row, or a failed load) is not cached, so the next call queries
            // SQLite again.
            if (loaded is not null)
            {
                _cache[interfaceId] = loaded;
                return loaded;
            }
        }

        return Default;
    }

    public void SetConfig(string interfaceId, IntelligenceConfiguration config)
    {
        // The cache is updated even if the save below fails, so this instance can serve a value
        // that a new store would not load.
        _cache[interfaceId] = config;
        if (_connectionString is not null)
            SaveToSqlite(interfaceId, config);
    }

    /// <summary>
    /// Creates the intelligence_config table if it doesn't exist.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_connectionString is null)
            return;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS intelligence_config (
                interface_id TEXT NOT NULL PRIMARY KEY,
                config_json  TEXT NOT NULL,
                updated_at   TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private IntelligenceConfiguration? LoadFromSqlite(string interfaceId)
    {
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT config_json FROM intelligence_config WHERE interface_id = @id";
            cmd.Parameters.AddWithValue("@id", interfaceId);

            // ExecuteScalar yields null when no row matches, and the cast also gives null for a
            // non-text column value.
            var json = cmd.ExecuteScalar() as string;
            if (json is null)
                return null;

            return JsonSerializer.Deserialize<IntelligenceConfiguration>(json);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load intelligence config for {InterfaceId} from SQLite", interfaceId);
            return null;
        }
    }

    private void SaveToSqlite(string interfaceId, IntelligenceConfiguration config)
    {
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            // INSERT OR REPLACE on the interface_id primary key makes this an upsert, so saving
            // twice for one interface keeps a single row with the newest JSON and timestamp.
            cmd.CommandText = """
                INSERT OR REPLACE INTO intelligence_config (interface_id, config_json, updated_at)
                VALUES (@id, @json, @now)
                """;
            cmd.Parameters.AddWithValue("@id", interfaceId);
            cmd.Parameters.AddWithValue("@json", JsonSerializer.Serialize(config));
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to persist intelligence config for {InterfaceId}", interfaceId);
        }
    }
}
