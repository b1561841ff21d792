/*
 * Stores trading partners and their hourly message counters in SQLite through one connection that
 * is opened in the constructor and shared by every method. Each public operation first takes a
 * one-permit semaphore and holds it until its command and reader are disposed, so only one
 * operation uses the connection at a time. InitializeAsync must run before the other methods so
 * that the tables exist. Partners are written by AddPartnerParameters and rebuilt by ReadPartner.
 * The list and object fields are stored as JSON text, and timestamps are stored as round-trip
 * strings.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Belrorex.Loft.Partners;

/// <summary>
/// SQLite implementation of <see cref="ITradingPartnerRepository"/>.
/// Uses a single connection for simplicity - suitable for the Loft's single-writer model.
/// </summary>
public class SqliteTradingPartnerRepository : ITradingPartnerRepository, IDisposable
{
    /// <summary>
    /// Opened once and reused by every command; it is only closed by Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    private bool _disposed;
    /// <summary>
    /// Allows one permit, so it serializes every database call made on this instance, including
    /// overlapping async calls.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Opening here means a bad connection string throws from the constructor rather than from the
    /// first query.
    /// </summary>
    public SqliteTradingPartnerRepository(string connectionString)
    {
        _connection = new SqliteConnection(connectionString);
        _connection.Open();
    }

    /// <summary>
    /// Initializes the database schema. Call this once at startup.
    /// </summary>
    public async Task InitializeAsync()
    {
        // One command object is reused for all three statements by swapping its text; they run in
        // order, so the partners table exists before the metrics table that references it.
        using var held = await AcquireAsync(default);
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_trading_partners (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                description TEXT,
                sending_application TEXT NOT NULL,
                sending_facility TEXT NOT NULL,
                receiving_application TEXT,
                receiving_facility TEXT,
                interface_ids TEXT NOT NULL,
                primary_contact TEXT,
                sla TEXT,
                auto_detected INTEGER NOT NULL DEFAULT 1,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            )";
        await cmd.ExecuteNonQueryAsync();

        // Indexes the same two columns that FindBySendingFieldsAsync filters on.
        cmd.CommandText = @"
            CREATE INDEX IF NOT EXISTS idx_tp_sending
            ON loft_trading_partners(sending_application, sending_facility)";
        await cmd.ExecuteNonQueryAsync();

        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_partner_metrics (
                partner_id TEXT NOT NULL,
                hour_bucket TEXT NOT NULL,
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                last_message_at TEXT,
                PRIMARY KEY (partner_id, hour_bucket),
                FOREIGN KEY (partner_id) REFERENCES loft_trading_partners(id) ON DELETE CASCADE
            )";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <inheritdoc />
    public async Task CreateAsync(TradingPartner partner, CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO loft_trading_partners
                (id, name, description, sending_application, sending_facility,
                 receiving_application, receiving_facility, interface_ids,
                 primary_contact, sla, auto_detected, created_at, updated_at)
            VALUES
                (@id, @name, @description, @sendingApp, @sendingFac,
                 @receivingApp, @receivingFac, @interfaceIds,
                 @contact, @sla, @autoDetected, @createdAt, @updatedAt)";

        // The id is the primary key, so inserting a partner whose id already exists violates the
        // constraint and the insert throws.
        AddPartnerParameters(cmd, partner);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(TradingPartner partner, CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        // created_at is not in the SET list, so an update keeps the original creation time. When
        // no row matches the id, nothing changes and no error is raised.
        cmd.CommandText = @"
            UPDATE loft_trading_partners SET
                name = @name,
                description = @description,
                sending_application = @sendingApp,
                sending_facility = @sendingFac,
                receiving_application = @receivingApp,
                receiving_facility = @receivingFac,
                interface_ids = @interfaceIds,
                primary_contact = @contact,
                sla = @sla,
                auto_detected = @autoDetected,
                updated_at = @updatedAt
            WHERE id = @id";

        AddPartnerParameters(cmd, partner);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task<TradingPartner?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM loft_trading_partners WHERE id = @id";
        // The id is formatted with Guid.ToString(), which is the same form AddPartnerParameters
        // stores, so the text comparison matches.
        cmd.Parameters.AddWithValue("@id", id.ToString());

        using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        // Only the first row is read; the primary key allows at most one.
        return ReadPartner(reader);
    }

    /// <inheritdoc />
    public async Task<TradingPartner?> FindBySendingFieldsAsync(
        string sendingApplication,
        string? sendingFacility,
        CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        // When the facility is null, the first predicate holds and any facility matches the
        // application. There is no ORDER BY, so the row returned among several matches is
        // whichever SQLite yields first.
        cmd.CommandText = @"
            SELECT * FROM loft_trading_partners
            WHERE sending_application = @sendingApp AND (@sendingFac IS NULL OR sending_facility = @sendingFac)";
        cmd.Parameters.AddWithValue("@sendingApp", sendingApplication);
        // AddWithValue needs DBNull rather than null to bind SQL NULL, which the IS NULL test
        // relies on.
        cmd.Parameters.AddWithValue("@sendingFac", (object?)sendingFacility ?? DBNull.Value);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        return ReadPartner(reader);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TradingPartner>> GetAllAsync(CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM loft_trading_partners ORDER BY name";

        // Every row is buffered while the gate is held, and the list is returned as a read-only
        // wrapper ordered by name.
        var partners = new List<TradingPartner>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            partners.Add(ReadPartner(reader));
        }

        return partners.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM loft_trading_partners WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());

        // Deleting an id that does not exist affects no rows and does not throw.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task RecordPartnerMessageAsync(Guid partnerId, bool isError, CancellationToken ct = default)
    {
        // The time is UTC, so bucket keys do not depend on the server's time zone.
        var now = DateTimeOffset.UtcNow;
        // Truncate to hour: 2026-04-01 14:00
        var hourBucket = now.ToString("yyyy-MM-dd HH:00");

        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        // This upsert keeps one row per partner and hour. The first message inserts counts of 1
        // plus either an error or a success. Later messages add to those counts and overwrite
        // last_message_at. For example, an error followed by a success in the same hour gives 2
        // processed, 1 error and 1 success.
        cmd.CommandText = @"
            INSERT INTO loft_partner_metrics (partner_id, hour_bucket, messages_processed, errors, successes, last_message_at)
            VALUES (@partnerId, @bucket, 1, @errors, @successes, @lastMsg)
            ON CONFLICT(partner_id, hour_bucket) DO UPDATE SET
                messages_processed = messages_processed + 1,
                errors = errors + @errors,
                successes = successes + @successes,
                last_message_at = @lastMsg";
        cmd.Parameters.AddWithValue("@partnerId", partnerId.ToString());
        cmd.Parameters.AddWithValue("@bucket", hourBucket);
        // Exactly one of @errors and @successes is 1, so errors plus successes always equals
        // messages_processed for rows written here.
        cmd.Parameters.AddWithValue("@errors", isError ? 1 : 0);
        cmd.Parameters.AddWithValue("@successes", isError ? 0 : 1);
        cmd.Parameters.AddWithValue("@lastMsg", now.ToString("O"));

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PartnerMetricsBucket>> GetPartnerMetricsAsync(
        Guid partnerId,
        TimeSpan window,
        CancellationToken ct = default)
    {
        // The cutoff is truncated to its hour, so the partly covered bucket at the start of the
        // window is included. For example, a two-hour window asked at 14:35 gives a cutoff of
        // 12:35 and bucket 12:00, returning the 12:00, 13:00 and 14:00 rows.
        var cutoff = DateTimeOffset.UtcNow - window;
        var cutoffBucket = cutoff.ToString("yyyy-MM-dd HH:00");

        using var held = await AcquireAsync(ct);
        using var cmd = _connection.CreateCommand();
        // The >= test and the ordering compare strings. This works because the fixed-width
        // year-first format sorts the same way as time.
        cmd.CommandText = @"
            SELECT hour_bucket, messages_processed, errors, successes, last_message_at
            FROM loft_partner_metrics
            WHERE partner_id = @partnerId AND hour_bucket >= @cutoff
            ORDER BY hour_bucket ASC";
        cmd.Parameters.AddWithValue("@partnerId", partnerId.ToString());
        cmd.Parameters.AddWithValue("@cutoff", cutoffBucket);

        var buckets = new List<PartnerMetricsBucket>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            buckets.Add(new PartnerMetricsBucket(
                HourBucket: reader.GetString(0),
                MessagesProcessed: reader.GetInt64(1),
                Errors: reader.GetInt64(2),
                Successes: reader.GetInt64(3),
                LastMessageAt: reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4))));
        }

        return buckets.AsReadOnly();
    }

    /// <summary>
    /// Binds every named parameter used by both the INSERT and the UPDATE text. Optional fields
    /// become DBNull, so they are stored as SQL NULL.
    /// </summary>
    private static void AddPartnerParameters(SqliteCommand cmd, TradingPartner partner)
    {
        cmd.Parameters.AddWithValue("@id", partner.Id.ToString());
        cmd.Parameters.AddWithValue("@name", partner.Name);
        cmd.Parameters.AddWithValue("@description", (object?)partner.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sendingApp", partner.SendingApplication);
        cmd.Parameters.AddWithValue("@sendingFac", partner.SendingFacility);
        cmd.Parameters.AddWithValue("@receivingApp", (object?)partner.ReceivingApplication ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@receivingFac", (object?)partner.ReceivingFacility ?? DBNull.Value);
        // The interface ids are stored as a JSON array in a NOT NULL column, and ReadPartner
        // parses them back into a list.
        cmd.Parameters.AddWithValue("@interfaceIds", JsonSerializer.Serialize(partner.InterfaceIds));
        cmd.Parameters.AddWithValue("@contact",
            partner.PrimaryContact is not null
                ? JsonSerializer.Serialize(partner.PrimaryContact)
                : DBNull.Value);
        cmd.Parameters.AddWithValue("@sla",
            partner.Sla is not null
                ? JsonSerializer.Serialize(partner.Sla)
                : DBNull.Value);
        // Booleans are stored as 0 or 1 because the column is INTEGER.
        cmd.Parameters.AddWithValue("@autoDetected", partner.AutoDetected ? 1 : 0);
        // The "O" round-trip format keeps the offset and full precision, so DateTimeOffset.Parse
        // in ReadPartner restores the same value.
        cmd.Parameters.AddWithValue("@createdAt", partner.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@updatedAt", partner.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Columns are looked up by name because the callers use SELECT *. This makes the mapping
    /// independent of column order.
    /// </summary>
    private static TradingPartner ReadPartner(SqliteDataReader reader)
    {
        var interfaceIdsJson = reader.GetString(reader.GetOrdinal("interface_ids"));
        var contactJson = reader.IsDBNull(reader.GetOrdinal("primary_contact"))
            ? null
            : reader.GetString(reader.GetOrdinal("primary_contact"));
        var slaJson = reader.IsDBNull(reader.GetOrdinal("sla"))
            ? null
            : reader.GetString(reader.GetOrdinal("sla"));

        return new TradingPartner
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Name = reader.GetString(reader.GetOrdinal("name")),
            Description = reader.IsDBNull(reader.GetOrdinal("description"))
                ? null
                : reader.GetString(reader.GetOrdinal("description")),
            SendingApplication = reader.GetString(reader.GetOrdinal("sending_application")),
            SendingFacility = reader.GetString(reader.GetOrdinal("sending_facility")),
            ReceivingApplication = reader.IsDBNull(reader.GetOrdinal("receiving_application"))
                ? null
                : reader.GetString(reader.GetOrdinal("receiving_application")),
            ReceivingFacility = reader.IsDBNull(reader.GetOrdinal("receiving_facility"))
                ? null
                : reader.GetString(reader.GetOrdinal("receiving_facility")),
            InterfaceIds = JsonSerializer.Deserialize<List<string>>(interfaceIdsJson) ?? [],
            PrimaryContact = contactJson is not null
                ? JsonSerializer.Deserialize<TradingPartnerContact>(contactJson)
                : null,
            Sla = slaJson is not null
                ? JsonSerializer.Deserialize<TradingPartnerSla>(slaJson)
                : null,
            AutoDetected = reader.GetInt64(reader.GetOrdinal("auto_detected")) == 1,
            CreatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
            UpdatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at")))
        };
    }

    /// <summary>
    /// If the token is cancelled while waiting, WaitAsync throws before the permit is taken, so no
    /// releaser exists and nothing is released.
    /// </summary>
    private async Task<IDisposable> AcquireAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        return new GateReleaser(_gate);
    }

    /// <summary>
    /// Returned by AcquireAsync so that a using declaration gives the permit back when the calling
    /// method's scope ends, including on exceptions.
    /// </summary>
    private sealed class GateReleaser(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call do nothing instead of closing the connection again.
        if (!_disposed)
        {
            _connection.Close();
            _connection.Dispose();
            _disposed = true;
        }
    }
}
