using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// SQLite-backed telemetry outbox buffer implementing the staging queue pattern.
/// Records are staged locally with a 30-day retention window and 10,000 record max depth.
/// Expired or oldest records are discarded when limits are exceeded.
/// </summary>
/// <remarks>
/// See spec Part 10: Local Telemetry Outbox - Staging Queue
/// </remarks>
public class TelemetryBuffer : ITelemetryBuffer
{
    private readonly SqliteConnection _connection;
    private readonly ILogger<TelemetryBuffer> _logger;

    /// <summary>
    /// Initializes a new instance with an existing SQLite connection.
    /// </summary>
    public TelemetryBuffer(SqliteConnection connection, ILogger<TelemetryBuffer> logger)
    {
        // The connection is used as passed: commands below need it already open, and this
        // constructor neither opens nor closes it.
        _connection = connection;
        _logger = logger;
    }

    /// <summary>
    /// Initializes a new instance, creating a SQLite connection from the given path.
    /// </summary>
    public TelemetryBuffer(string dbPath, ILogger<TelemetryBuffer> logger)
    {
        // This overload opens the connection itself.
        _connection = new SqliteConnection($"Data Source={dbPath}");
        _connection.Open();
        _logger = logger;
    }

    /// <summary>
    /// Initializes the outbox database table if it does not exist.
    /// </summary>
    public async Task InitializeAsync()
    {
        // This must run before any other method, since all of them use telemetry_outbox.
        // created_at defaults to SQLite datetime('now'), UTC text "YYYY-MM-DD HH:MM:SS", which the
        // age filters below compare as strings. The partial index serves the "sent_at IS NULL"
        // queries, and the fingerprint index serves the 24-hour duplicate lookup.
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS telemetry_outbox (
                id TEXT PRIMARY KEY,
                batch_id TEXT NOT NULL,
                telemetry_type TEXT NOT NULL,
                payload_json TEXT NOT NULL,
                structure_fingerprint TEXT,
                created_at TEXT NOT NULL DEFAULT (datetime('now')),
                sent_at TEXT,
                send_attempts INTEGER NOT NULL DEFAULT 0,
                last_error TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_outbox_unsent ON telemetry_outbox(sent_at) WHERE sent_at IS NULL;
            CREATE INDEX IF NOT EXISTS idx_outbox_fingerprint ON telemetry_outbox(structure_fingerprint, created_at);
        """;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stages a batch of records into the buffer with deduplication checks.
    /// </summary>
    /// <param name="batch">Batch to stage.</param>
    /// <returns>Number of records staged (excludes deduplicated records).</returns>
    public async Task<int> StageBatchAsync(TelemetryBatch batch)
    {
        int sqliteStaged = 0;

        foreach (var record in batch.Records)
        {
            // See spec Part 10: Deduplication with 24-hour window.

            if (!string.IsNullOrEmpty(record.StructureFingerprint))
            {
                // Each record is inserted before the next one is checked, so a second record with
                // the same fingerprint in the same batch is also suppressed. Records with a null
                // or empty fingerprint are inserted without any duplicate check.
                var isDuplicate = await IsDuplicateAsync(record.StructureFingerprint);

                if (isDuplicate)
                {
                    continue; // Skip but don't count as staged
                }
            }

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
                INSERT INTO telemetry_outbox (id, batch_id, telemetry_type, payload_json, structure_fingerprint)
                VALUES (@id, @batchId, @type, @payload, @fingerprint)
                """;
            cmd.Parameters.AddWithValue("@id", record.RecordId);
            cmd.Parameters.AddWithValue("@batchId", batch.BatchId);
            cmd.Parameters.AddWithValue("@type", record.Type.ToString());
            cmd.Parameters.AddWithValue("@payload", record.PayloadJson);
            cmd.Parameters.AddWithValue("@fingerprint", (object?)record.StructureFingerprint ?? DBNull.Value);

            // Each insert is its own statement. A repeated RecordId breaks the primary key and
            // throws, while records earlier in the batch stay inserted.
            await cmd.ExecuteNonQueryAsync();
            sqliteStaged++;
        }

        return sqliteStaged;
    }

    /// <summary>
    /// Retrieves unsent records from the buffer.
    /// </summary>
    public async Task<IReadOnlyList<StagedTelemetryRecord>> GetUnsentAsync(int limit = 100)
    {
        var results = new List<StagedTelemetryRecord>();

        using var sqliteCmd = _connection.CreateCommand();
        sqliteCmd.CommandText = """
            SELECT id, batch_id, telemetry_type, payload_json, created_at, sent_at, send_attempts, last_error
            FROM telemetry_outbox
            WHERE sent_at IS NULL
            ORDER BY created_at ASC
            LIMIT @limit
            """;
        // Returns at most limit rows, oldest first by created_at; rows already marked sent are
        // excluded.
        sqliteCmd.Parameters.AddWithValue("@limit", limit);

        await using var sqliteReader = await sqliteCmd.ExecuteReaderAsync();

        while (await sqliteReader.ReadAsync())
        {
            results.Add(new StagedTelemetryRecord
            {
                Id = sqliteReader.GetString(0),
                BatchId = sqliteReader.GetString(1),
                TelemetryType = sqliteReader.GetString(2),
                PayloadJson = sqliteReader.GetString(3),
                CreatedAt = DateTimeOffset.Parse(sqliteReader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                SentAt = sqliteReader.IsDBNull(5) ? null : DateTimeOffset.Parse(sqliteReader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                SendAttempts = sqliteReader.GetInt32(6),
                LastError = sqliteReader.IsDBNull(7) ? null : sqliteReader.GetString(7)
            });
        }

        return results;
    }

    /// <summary>
    /// Marks records as successfully sent.
    /// </summary>
    public async Task MarkSentAsync(IEnumerable<string> recordIds)
    {
        // Each id gets its own UPDATE, and an unknown id changes nothing. send_attempts also
        // counts the successful send.
        foreach (var id in recordIds)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
                UPDATE telemetry_outbox
                SET sent_at = datetime('now'), send_attempts = send_attempts + 1
                WHERE id = @id
                """;
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Records a send failure for a specific record.
    /// </summary>
    public async Task RecordFailureAsync(string recordId, string error)
    {
        // sent_at stays NULL, so the record keeps appearing in GetUnsentAsync for another try;
        // last_error holds only the latest message.
        using var sqliteCmd = _connection.CreateCommand();
        sqliteCmd.CommandText = """
            UPDATE telemetry_outbox
            SET send_attempts = send_attempts + 1, last_error = @error
            WHERE id = @id
            """;
        sqliteCmd.Parameters.AddWithValue("@id", recordId);
        sqliteCmd.Parameters.AddWithValue("@error", error);
        await sqliteCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes records older than the retention window.
    /// </summary>
    /// <param name="retentionDays">Days to retain (1-30).</param>
    /// <returns>Number of records removed.</returns>
    public async Task<int> PurgeExpiredAsync(int retentionDays)
    {
        using var sqliteCmd = _connection.CreateCommand();
        sqliteCmd.CommandText = """
            DELETE FROM telemetry_outbox
            WHERE created_at < datetime('now', @days)
            """;
        // This builds the SQLite date modifier, so 30 gives "-30 days". Sent and unsent rows older
        // than that are both deleted.
        sqliteCmd.Parameters.AddWithValue("@days", $"-{retentionDays} days");
        return await sqliteCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Enforces the maximum queue depth, discarding oldest records if exceeded.
    /// </summary>
    /// <param name="maxDepth">Maximum allowed records (default 10,000).</param>
    /// <returns>Number of records discarded.</returns>
    public async Task<int> EnforceMaxDepthAsync(int maxDepth = 10_000)
    {
        var queueDepth = await GetQueueDepthAsync();
        // Depth counts only unsent rows.
        if (queueDepth <= maxDepth)
        {
            return 0;
        }

        // Example: 10,250 unsent rows with maxDepth 10,000 give an excess of 250, and the 250
        // oldest rows by created_at are deleted, sent rows included.
        var excess = queueDepth - maxDepth;

        using var sqliteCmd = _connection.CreateCommand();
        sqliteCmd.CommandText = """
            DELETE FROM telemetry_outbox
            WHERE id IN (
                SELECT id FROM telemetry_outbox
                ORDER BY created_at ASC
                LIMIT @excess
            )
            """;
        sqliteCmd.Parameters.AddWithValue("@excess", excess);
        var sqlitePurged = await sqliteCmd.ExecuteNonQueryAsync();
        _logger.LogWarning(
            "Telemetry queue exceeded max depth {MaxDepth}. Purged {Purged} oldest records.",
            maxDepth, sqlitePurged);
        return sqlitePurged;
    }

    /// <summary>
    /// Purges all records from the outbox. Called when user disables collection.
    /// </summary>
    /// <returns>Number of records purged.</returns>
    public async Task<int> PurgeAllAsync()
    {
        using var sqliteCmd = _connection.CreateCommand();
        // Deletes sent and unsent rows alike; the table and its indexes remain.
        sqliteCmd.CommandText = "DELETE FROM telemetry_outbox";
        return await sqliteCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Gets the current number of unsent records in the queue.
    /// </summary>
    public async Task<int> GetQueueDepthAsync()
    {
        using var sqliteCmd = _connection.CreateCommand();
        sqliteCmd.CommandText = "SELECT COUNT(*) FROM telemetry_outbox WHERE sent_at IS NULL";
        var sqliteResult = await sqliteCmd.ExecuteScalarAsync();
        return Convert.ToInt32(sqliteResult);
    }

    /// <summary>
    /// Checks if a record with the same structure fingerprint was staged within the last 24 hours.
    /// </summary>
    private async Task<bool> IsDuplicateAsync(string fingerprint)
    {
        using var sqliteCmd = _connection.CreateCommand();
        // Any row with this fingerprint staged in the last 24 hours counts. Purged rows no longer
        // count, so purging resets suppression for their fingerprints.
        sqliteCmd.CommandText = """
            SELECT COUNT(*) FROM telemetry_outbox
            WHERE structure_fingerprint = @fp
              AND created_at > datetime('now', '-24 hours')
            """;
        sqliteCmd.Parameters.AddWithValue("@fp", fingerprint);
        var result = await sqliteCmd.ExecuteScalarAsync();
        return Convert.ToInt32(result) > 0;
    }
}
