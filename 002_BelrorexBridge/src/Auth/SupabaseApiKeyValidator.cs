/*
 * Validates an API key by hashing it with SHA-256 and looking the hash up in the api_keys table
 * over Npgsql. It rejects revoked or expired rows, then stamps last_used_at.
 */
using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Bridge.Auth;

public class SupabaseApiKeyValidator : IApiKeyValidator
{
    private readonly string _connectionString;

    public SupabaseApiKeyValidator(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<ApiKeyInfo?> ValidateAsync(string apiKey)
    {
        // Only the hash is sent to the database, never the raw key.
        var hash = ComputeSha256(apiKey);
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var cmd = new Npgsql.NpgsqlCommand(@"
            SELECT ak.org_id, ak.user_id, ak.permissions, ak.expires_at, ak.revoked_at
            FROM api_keys ak
            WHERE ak.key_hash = @hash
            LIMIT 1", conn);
        cmd.Parameters.AddWithValue("hash", hash);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;

        DateTime? revokedAt = reader.IsDBNull(reader.GetOrdinal("revoked_at")) ? null : reader.GetDateTime(reader.GetOrdinal("revoked_at"));
        // Revocation rejects the key whatever its expiry.
        if (revokedAt.HasValue) return null;

        DateTime? expiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at")) ? null : reader.GetDateTime(reader.GetOrdinal("expires_at"));
        // A null expires_at never expires; a past UTC time rejects the key.
        if (expiresAt.HasValue && expiresAt.Value < DateTime.UtcNow) return null;

        var orgId = reader.GetGuid(reader.GetOrdinal("org_id")).ToString();
        var userId = reader.GetGuid(reader.GetOrdinal("user_id")).ToString();

        // The reader must be closed before the same connection runs the update command.
        await reader.CloseAsync();

        // Update last_used_at
        await using var updateCmd = new Npgsql.NpgsqlCommand(@"
            UPDATE api_keys SET last_used_at = now() WHERE key_hash = @hash", conn);
        updateCmd.Parameters.AddWithValue("hash", hash);
        await updateCmd.ExecuteNonQueryAsync();

        // Email is always empty here.
        return new ApiKeyInfo(UserId: userId, OrgId: orgId, Email: string.Empty);
    }

    public static string ComputeSha256(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Yields 64 lowercase hex characters, which must match the stored key_hash format.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
