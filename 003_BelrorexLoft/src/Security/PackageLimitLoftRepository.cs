using Npgsql;

namespace Belrorex.Loft.Security;

/// <summary>
/// <see cref="IPackageLimitProvider"/> over the PostgreSQL table <c>package_limits</c>, which it
/// creates (if missing) on first use with the schema in <see cref="SchemaSql"/>.
/// </summary>
public sealed class PackageLimitLoftRepository : IPackageLimitProvider
{
    /// <summary>The table the limits are read from.</summary>
    public const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS package_limits (
            package_id  TEXT   NOT NULL,
            limit_key   TEXT   NOT NULL,
            limit_value BIGINT NOT NULL,
            PRIMARY KEY (package_id, limit_key)
        );
        """;

    private readonly string _connectionString;
    private readonly SemaphoreSlim _schemaLock = new(1, 1);
    private bool _schemaReady;

    public PackageLimitLoftRepository(string connectionString) => _connectionString = connectionString;

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, long>> GetLimitsAsync(string packageId, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT limit_key, limit_value FROM package_limits WHERE package_id = @package", connection);
        cmd.Parameters.AddWithValue("package", packageId);

        var limits = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            limits[reader.GetString(0)] = reader.GetInt64(1);
        return limits;
    }

    /// <inheritdoc />
    public async Task<long?> GetLimitAsync(string packageId, string limitKey, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT limit_value FROM package_limits WHERE package_id = @package AND limit_key = @key", connection);
        cmd.Parameters.AddWithValue("package", packageId);
        cmd.Parameters.AddWithValue("key", limitKey);
        return await cmd.ExecuteScalarAsync(ct) is long value ? value : null;
    }

    private async Task<NpgsqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        if (!_schemaReady)
        {
            await _schemaLock.WaitAsync(ct);
            try
            {
                if (!_schemaReady)
                {
                    await using var ddl = new NpgsqlCommand(SchemaSql, connection);
                    await ddl.ExecuteNonQueryAsync(ct);
                    _schemaReady = true;
                }
            }
            finally
            {
                _schemaLock.Release();
            }
        }
        return connection;
    }
}
