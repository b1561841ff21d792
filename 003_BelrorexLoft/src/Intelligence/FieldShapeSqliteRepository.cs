using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// SQLite store of learned field shapes (<c>loft_field_shapes</c>, one row per interface, bucket,
/// leaf path, kind and token, with its occurrence count), the per-bucket message counts
/// (<c>loft_field_shape_buckets</c>) and the hourly field-population windows
/// (<c>loft_field_population</c>, <c>loft_field_population_windows</c>). Timestamps are stored as
/// UTC round-trip ("O") text, which the network-intelligence read model compares as text.
/// Opens a connection per call.
/// </summary>
public sealed class FieldShapeSqliteRepository : IFieldShapeRepository
{
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS loft_field_shape_buckets (
            interface_id TEXT NOT NULL,
            message_type TEXT NOT NULL,
            message_count INTEGER NOT NULL DEFAULT 0,
            first_seen TEXT NOT NULL,
            last_seen TEXT NOT NULL,
            PRIMARY KEY (interface_id, message_type)
        );

        CREATE TABLE IF NOT EXISTS loft_field_shapes (
            interface_id TEXT NOT NULL,
            message_type TEXT NOT NULL,
            field_path TEXT NOT NULL,
            kind TEXT NOT NULL,
            token TEXT NOT NULL,
            occurrence_count INTEGER NOT NULL DEFAULT 0,
            first_seen TEXT NOT NULL,
            last_seen TEXT NOT NULL,
            PRIMARY KEY (interface_id, message_type, field_path, kind, token)
        );

        CREATE INDEX IF NOT EXISTS idx_loft_field_shapes_path
            ON loft_field_shapes(interface_id, field_path);

        CREATE TABLE IF NOT EXISTS loft_field_population_windows (
            interface_id TEXT NOT NULL,
            message_type TEXT NOT NULL,
            source TEXT NOT NULL,
            window_start TEXT NOT NULL,
            message_count INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (interface_id, message_type, source, window_start)
        );

        CREATE TABLE IF NOT EXISTS loft_field_population (
            interface_id TEXT NOT NULL,
            message_type TEXT NOT NULL,
            source TEXT NOT NULL,
            window_start TEXT NOT NULL,
            field_path TEXT NOT NULL,
            populated_count INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (interface_id, message_type, source, window_start, field_path)
        );
        """;

    private readonly string _connectionString;
    private readonly ILogger<FieldShapeSqliteRepository> _logger;

    public FieldShapeSqliteRepository(string connectionString, ILogger<FieldShapeSqliteRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task<(int BucketCount, IReadOnlyList<FieldShapeEntry> Entries)> GetBucketAsync(
        string interfaceId, string messageType, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);

        var count = 0;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT message_count FROM loft_field_shape_buckets WHERE interface_id = @iid AND message_type = @mt;";
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            if (await cmd.ExecuteScalarAsync(ct) is long n) count = (int)n;
        }

        var entries = new List<FieldShapeEntry>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT field_path, kind, token, occurrence_count FROM loft_field_shapes
                WHERE interface_id = @iid AND message_type = @mt
                ORDER BY field_path, kind, token;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                entries.Add(new FieldShapeEntry
                {
                    FieldPath = reader.GetString(0),
                    Kind = reader.GetString(1)[0],
                    Token = reader.GetString(2),
                    OccurrenceCount = reader.GetInt32(3),
                });
            }
        }

        return (count, entries);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FieldShapeHistoryEntry>> GetLeafHistoryAsync(
        string interfaceId, string fieldPath, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT message_type, field_path, kind, token, occurrence_count, first_seen, last_seen
            FROM loft_field_shapes
            WHERE interface_id = @iid AND field_path = @fp
            ORDER BY message_type, kind, first_seen;
            """;
        cmd.Parameters.AddWithValue("@iid", interfaceId);
        cmd.Parameters.AddWithValue("@fp", fieldPath);

        var history = new List<FieldShapeHistoryEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            history.Add(new FieldShapeHistoryEntry
            {
                MessageType = reader.GetString(0),
                FieldPath = reader.GetString(1),
                Kind = reader.GetString(2)[0],
                Token = reader.GetString(3),
                OccurrenceCount = reader.GetInt32(4),
                FirstSeen = ParseUtc(reader.GetString(5)),
                LastSeen = ParseUtc(reader.GetString(6)),
            });
        }
        return history;
    }

    /// <summary>
    /// Counts one message into the bucket and each of its observations into the learned shapes.
    /// A token new to a leaf is learned only while the leaf (path and kind) has fewer than
    /// <paramref name="maxTokensPerLeaf"/> distinct tokens; known tokens are always counted.
    /// </summary>
    public async Task LearnObservationsAsync(
        string interfaceId,
        string messageType,
        IReadOnlyList<(string Path, char Kind, string Hash)> rows,
        int maxTokensPerLeaf,
        CancellationToken ct = default)
    {
        var now = Now();
        await using var conn = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO loft_field_shape_buckets (interface_id, message_type, message_count, first_seen, last_seen)
                VALUES (@iid, @mt, 1, @now, @now)
                ON CONFLICT (interface_id, message_type)
                DO UPDATE SET message_count = message_count + 1, last_seen = excluded.last_seen;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            cmd.Parameters.AddWithValue("@now", now);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await using var update = conn.CreateCommand();
        update.Transaction = tx;
        update.CommandText = """
            UPDATE loft_field_shapes SET occurrence_count = occurrence_count + 1, last_seen = @now
            WHERE interface_id = @iid AND message_type = @mt AND field_path = @fp AND kind = @kind AND token = @token;
            """;
        var uFp = update.Parameters.Add("@fp", SqliteType.Text);
        var uKind = update.Parameters.Add("@kind", SqliteType.Text);
        var uToken = update.Parameters.Add("@token", SqliteType.Text);
        update.Parameters.AddWithValue("@iid", interfaceId);
        update.Parameters.AddWithValue("@mt", messageType);
        update.Parameters.AddWithValue("@now", now);

        await using var insert = conn.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = """
            INSERT INTO loft_field_shapes (interface_id, message_type, field_path, kind, token, occurrence_count, first_seen, last_seen)
            SELECT @iid, @mt, @fp, @kind, @token, 1, @now, @now
            WHERE (SELECT COUNT(*) FROM loft_field_shapes
                   WHERE interface_id = @iid AND message_type = @mt AND field_path = @fp AND kind = @kind) < @cap;
            """;
        var iFp = insert.Parameters.Add("@fp", SqliteType.Text);
        var iKind = insert.Parameters.Add("@kind", SqliteType.Text);
        var iToken = insert.Parameters.Add("@token", SqliteType.Text);
        insert.Parameters.AddWithValue("@iid", interfaceId);
        insert.Parameters.AddWithValue("@mt", messageType);
        insert.Parameters.AddWithValue("@now", now);
        insert.Parameters.AddWithValue("@cap", maxTokensPerLeaf);

        foreach (var (path, kind, token) in rows)
        {
            uFp.Value = path; uKind.Value = kind.ToString(); uToken.Value = token;
            if (await update.ExecuteNonQueryAsync(ct) > 0)
                continue;
            iFp.Value = path; iKind.Value = kind.ToString(); iToken.Value = token;
            await insert.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Counts one message into its window and each populated path into that window, then drops
    /// windows older than <paramref name="retentionCutoffUtc"/>.
    /// </summary>
    public async Task RecordPopulationAsync(
        string interfaceId,
        string messageType,
        string? source,
        IReadOnlyCollection<string> populatedPaths,
        DateTime windowStartUtc,
        DateTime retentionCutoffUtc,
        CancellationToken ct = default)
    {
        var window = Format(windowStartUtc);
        await using var conn = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO loft_field_population_windows (interface_id, message_type, source, window_start, message_count)
                VALUES (@iid, @mt, @src, @w, 1)
                ON CONFLICT (interface_id, message_type, source, window_start)
                DO UPDATE SET message_count = message_count + 1;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            cmd.Parameters.AddWithValue("@src", source ?? string.Empty);
            cmd.Parameters.AddWithValue("@w", window);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO loft_field_population (interface_id, message_type, source, window_start, field_path, populated_count)
                VALUES (@iid, @mt, @src, @w, @fp, 1)
                ON CONFLICT (interface_id, message_type, source, window_start, field_path)
                DO UPDATE SET populated_count = populated_count + 1;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            cmd.Parameters.AddWithValue("@src", source ?? string.Empty);
            cmd.Parameters.AddWithValue("@w", window);
            var fp = cmd.Parameters.Add("@fp", SqliteType.Text);
            foreach (var path in populatedPaths)
            {
                fp.Value = path;
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                DELETE FROM loft_field_population WHERE interface_id = @iid AND window_start < @cutoff;
                DELETE FROM loft_field_population_windows WHERE interface_id = @iid AND window_start < @cutoff;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@cutoff", Format(retentionCutoffUtc));
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// For each path seen in this bucket and source: the current window's populated count and
    /// total, and a baseline over the earlier windows whose rate is the median of the per-window
    /// rates (a window where the path was absent counts as 0) and whose total is the number of
    /// messages in those windows.
    /// </summary>
    public async Task<IReadOnlyList<FieldPopulationEvidence>> GetPopulationEvidenceAsync(
        string interfaceId,
        string messageType,
        string? source,
        DateTime currentWindowStartUtc,
        CancellationToken ct = default)
    {
        var current = Format(currentWindowStartUtc);
        await using var conn = await OpenAsync(ct);

        var windows = new Dictionary<string, int>(StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT window_start, message_count FROM loft_field_population_windows
                WHERE interface_id = @iid AND message_type = @mt AND source = @src AND window_start <= @cur;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            cmd.Parameters.AddWithValue("@src", source ?? string.Empty);
            cmd.Parameters.AddWithValue("@cur", current);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                windows[reader.GetString(0)] = reader.GetInt32(1);
        }

        var populated = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT field_path, window_start, populated_count FROM loft_field_population
                WHERE interface_id = @iid AND message_type = @mt AND source = @src AND window_start <= @cur;
                """;
            cmd.Parameters.AddWithValue("@iid", interfaceId);
            cmd.Parameters.AddWithValue("@mt", messageType);
            cmd.Parameters.AddWithValue("@src", source ?? string.Empty);
            cmd.Parameters.AddWithValue("@cur", current);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (!populated.TryGetValue(reader.GetString(0), out var byWindow))
                    populated[reader.GetString(0)] = byWindow = new Dictionary<string, int>(StringComparer.Ordinal);
                byWindow[reader.GetString(1)] = reader.GetInt32(2);
            }
        }

        var priorWindows = windows.Where(w => string.CompareOrdinal(w.Key, current) < 0 && w.Value > 0).ToList();
        var baselineTotal = priorWindows.Sum(w => w.Value);
        var currentTotal = windows.GetValueOrDefault(current);

        var evidence = new List<FieldPopulationEvidence>(populated.Count);
        foreach (var (path, byWindow) in populated.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var rates = priorWindows
                .Select(w => (double)byWindow.GetValueOrDefault(w.Key) / w.Value)
                .OrderBy(rate => rate)
                .ToList();
            var median = rates.Count == 0
                ? 0.0
                : rates.Count % 2 == 1
                    ? rates[rates.Count / 2]
                    : (rates[rates.Count / 2 - 1] + rates[rates.Count / 2]) / 2;

            evidence.Add(new FieldPopulationEvidence
            {
                FieldPath = path,
                BaselinePopulated = (int)Math.Round(median * baselineTotal),
                BaselineTotal = baselineTotal,
                CurrentPopulated = byWindow.GetValueOrDefault(current),
                CurrentTotal = currentTotal,
            });
        }

        _logger.LogDebug("Population evidence for {Interface}/{MessageType}: {Paths} paths over {Windows} prior windows",
            interfaceId, messageType, evidence.Count, priorWindows.Count);
        return evidence;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return conn;
    }

    private static string Now() => Format(DateTime.UtcNow);

    private static string Format(DateTime value) =>
        DateTime.SpecifyKind(value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value, DateTimeKind.Utc)
            .ToString("O", CultureInfo.InvariantCulture);

    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
