/*
 * Stores recurring report schedules and their run history in two SQLite tables, using one
 * connection that the store opens on first use and keeps for its lifetime. Each public method
 * starts with EnsureInitializedAsync, which calls InitializeAsync once to open the connection and
 * create the tables and indexes, so callers need no separate setup step. Writes turn schedule and
 * run objects into parameterized statements: Guids become strings, null values become DBNull,
 * recipients become a JSON array and timestamps become round-trip "O" text. Reads reverse this
 * through ReadSchedule and ReadInstant. Dispose releases the shared connection.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// SQLite-backed store for report schedules and run history.
///
/// Provides persistent storage for recurring report configurations
/// and their execution history, enabling scheduled report generation.
/// </summary>
public sealed class SqliteReportScheduleStore : IReportScheduleStore, IDisposable
{
    /// <summary>
    /// Kept until the first call that needs the database; the constructor opens nothing.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteReportScheduleStore> _logger;
    /// <summary>
    /// Null until InitializeAsync runs, then shared by every command. The methods dereference it
    /// with the null-forgiving operator because EnsureInitializedAsync has run before they do.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Set only after the schema script succeeds. If opening the connection or running the script
    /// throws, the flag stays false and the next call runs initialization again.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Initialize SQLite report schedule store.
    /// </summary>
    /// <param name="connectionString">SQLite connection string</param>
    /// <param name="logger">Logger instance</param>
    public SqliteReportScheduleStore(
        string connectionString,
        ILogger<SqliteReportScheduleStore> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Initialize database schema for report persistence.
    ///
    /// Creates the loft_report_schedules and loft_report_run_history tables
    /// if they don't already exist, enabling immediate use with an empty database.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Later calls return here and reuse the already open connection instead of creating
        // another.
        if (_initialized) return;

        _connection = new SqliteConnection(_connectionString);
        await _connection.OpenAsync();

        using var cmd = _connection.CreateCommand();
        // IF NOT EXISTS lets this script run against an empty or an existing database without
        // error. Timestamps are TEXT columns, so the ORDER BY on created_at and started_at
        // elsewhere compares strings; this matches time order only when all values were written in
        // the same "O" format and DateTime kind. The lookback default of 86400 seconds is one day.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_report_schedules (
                id TEXT PRIMARY KEY,
                org_id TEXT NOT NULL DEFAULT '',
                name TEXT NOT NULL,
                cron_expression TEXT NOT NULL,
                template TEXT NOT NULL DEFAULT 'overview',
                interface_id TEXT,
                filter_org_id TEXT,
                message_type TEXT,
                lookback_window_seconds INTEGER NOT NULL DEFAULT 86400,
                recipients TEXT NOT NULL DEFAULT '[]',
                format TEXT NOT NULL DEFAULT 'pdf',
                enabled INTEGER NOT NULL DEFAULT 1,
                created_at TEXT NOT NULL,
                last_run_at TEXT,
                next_run_at TEXT
            );

            CREATE TABLE IF NOT EXISTS loft_report_run_history (
                id TEXT PRIMARY KEY,
                schedule_id TEXT NOT NULL,
                started_at TEXT NOT NULL,
                completed_at TEXT,
                status TEXT NOT NULL DEFAULT 'running',
                format TEXT NOT NULL DEFAULT 'pdf',
                file_size_bytes INTEGER,
                error_message TEXT,
                recipients_notified INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (schedule_id) REFERENCES loft_report_schedules(id) ON DELETE CASCADE
            );

            CREATE INDEX IF NOT EXISTS idx_report_runs_schedule ON loft_report_run_history(schedule_id);
            CREATE INDEX IF NOT EXISTS idx_report_runs_started ON loft_report_run_history(started_at);
        ";
        // Microsoft.Data.Sqlite runs each statement in the command text in turn, so both tables
        // and both indexes are created by this one call.
        await cmd.ExecuteNonQueryAsync();

        _initialized = true;
        _logger.LogDebug("Report schedule store initialized");
    }

    /// <summary>
    /// Save or update a report schedule.
    /// </summary>
    public async Task<Result> SaveScheduleAsync(ReportSchedule schedule, CancellationToken ct = default)
    {
        // Opens the connection and creates the schema on first use.
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // The upsert keys on id, so saving a schedule whose Id already exists overwrites
        // every column of that row, including created_at, with the values passed in.
        cmd.CommandText = @"
            INSERT INTO loft_report_schedules
                (id, org_id, name, cron_expression, template, interface_id, filter_org_id,
                 message_type, lookback_window_seconds, recipients, format, enabled, created_at, last_run_at, next_run_at)
            VALUES
                (@id, @orgId, @name, @cron, @template, @interfaceId, @filterOrgId,
                 @messageType, @lookback, @recipients, @format, @enabled, @createdAt, @lastRunAt, @nextRunAt)
            ON CONFLICT(id) DO UPDATE SET
                org_id = excluded.org_id, name = excluded.name, cron_expression = excluded.cron_expression,
                template = excluded.template, interface_id = excluded.interface_id, filter_org_id = excluded.filter_org_id,
                message_type = excluded.message_type, lookback_window_seconds = excluded.lookback_window_seconds,
                recipients = excluded.recipients, format = excluded.format, enabled = excluded.enabled,
                created_at = excluded.created_at, last_run_at = excluded.last_run_at, next_run_at = excluded.next_run_at
        ";
        cmd.Parameters.AddWithValue("@id", schedule.Id.ToString());
        // The schedule's own org id goes to org_id, while the definition's optional org filter
        // goes to a separate filter_org_id column.
        cmd.Parameters.AddWithValue("@orgId", schedule.OrgId.ToString());
        cmd.Parameters.AddWithValue("@name", schedule.Name);
        cmd.Parameters.AddWithValue("@cron", schedule.CronExpression);
        cmd.Parameters.AddWithValue("@template", schedule.Definition.Template);
        // The cast to object lets ?? combine a string with DBNull.Value, so a missing value is
        // stored as SQL NULL; ReadSchedule maps NULL back to null.
        cmd.Parameters.AddWithValue("@interfaceId", schedule.Definition.InterfaceId?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@filterOrgId", schedule.Definition.OrgId?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@messageType", schedule.Definition.MessageType ?? (object)DBNull.Value);
        // The cast to long drops fractional seconds, for example 2.9 seconds is stored as 2, so a
        // read-back LookbackWindow can be slightly shorter than the one saved.
        cmd.Parameters.AddWithValue("@lookback", (long)schedule.Definition.LookbackWindow.TotalSeconds);
        // The list is stored as JSON text, for example two recipients become a two-element JSON
        // string array. ReadSchedule deserializes it back into a List<string>.
        cmd.Parameters.AddWithValue("@recipients", JsonSerializer.Serialize(schedule.Recipients));
        cmd.Parameters.AddWithValue("@format", schedule.Format);
        // Stored as 1 or 0; ReadSchedule treats only 1 as enabled.
        cmd.Parameters.AddWithValue("@enabled", schedule.Enabled ? 1 : 0);
        // The "O" format keeps the DateTime kind: UTC values end in Z, local values carry an
        // offset and unspecified values have neither. ReadInstant uses RoundtripKind to restore
        // that kind.
        cmd.Parameters.AddWithValue("@createdAt", schedule.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@lastRunAt", schedule.LastRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@nextRunAt", schedule.NextRunAt?.ToString("O") ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
        // Returns success whenever the statement runs; a database error surfaces as an exception,
        // not as a Failure result.
        return Result.Success();
    }

    /// <summary>
    /// Delete a report schedule by ID.
    /// </summary>
    public async Task<Result> DeleteScheduleAsync(Guid scheduleId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "DELETE FROM loft_report_schedules WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", scheduleId.ToString());

        var affected = await cmd.ExecuteNonQueryAsync(ct);
        // An id that matches no row deletes nothing and returns a Failure result instead of
        // throwing.
        return affected > 0 ? Result.Success() : Result.Failure($"Schedule {scheduleId} not found");
    }

    /// <summary>
    /// Get a report schedule by ID.
    /// </summary>
    public async Task<Result<ReportSchedule>> GetScheduleAsync(Guid scheduleId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // SELECT * is enough because ReadSchedule looks up each column by name through GetOrdinal,
        // so the column order does not matter.
        cmd.CommandText = "SELECT * FROM loft_report_schedules WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", scheduleId.ToString());

        using var reader = await cmd.ExecuteReaderAsync(ct);
        // No row for the id gives a Failure result; ReadSchedule is called only when the reader is
        // on a row.
        if (!await reader.ReadAsync(ct))
            return Result<ReportSchedule>.Failure($"Schedule {scheduleId} not found");

        return Result<ReportSchedule>.Success(ReadSchedule(reader));
    }

    /// <summary>
    /// Get a report schedule by name.
    /// </summary>
    public async Task<Result<ReportSchedule>> GetScheduleByNameAsync(string name, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // The schema has no unique constraint on name, so when several rows share a name only the
        // first row the reader returns is used.
        cmd.CommandText = "SELECT * FROM loft_report_schedules WHERE name = @name";
        cmd.Parameters.AddWithValue("@name", name);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return Result<ReportSchedule>.Failure($"Schedule '{name}' not found");

        return Result<ReportSchedule>.Success(ReadSchedule(reader));
    }

    /// <summary>
    /// Get all report schedules.
    /// </summary>
    public async Task<IReadOnlyList<ReportSchedule>> GetAllSchedulesAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // Newest first, by the text value of created_at.
        cmd.CommandText = "SELECT * FROM loft_report_schedules ORDER BY created_at DESC";

        var schedules = new List<ReportSchedule>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            schedules.Add(ReadSchedule(reader));

        // The list is wrapped read-only before it is returned, so callers cannot add or remove
        // schedules.
        return schedules.AsReadOnly();
    }

    /// <summary>
    /// Update the last run timestamp and next run time for a schedule.
    /// </summary>
    public async Task<Result> UpdateLastRunAsync(Guid scheduleId, DateTime lastRunAt, DateTime? nextRunAt, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
            UPDATE loft_report_schedules
            SET last_run_at = @lastRunAt, next_run_at = @nextRunAt
            WHERE id = @id
        ";
        cmd.Parameters.AddWithValue("@id", scheduleId.ToString());
        cmd.Parameters.AddWithValue("@lastRunAt", lastRunAt.ToString("O"));
        cmd.Parameters.AddWithValue("@nextRunAt", nextRunAt?.ToString("O") ?? (object)DBNull.Value);

        // The affected-row count is ignored, so an unknown scheduleId still returns success with
        // no row changed.
        await cmd.ExecuteNonQueryAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Record a report run in history.
    /// </summary>
    public async Task<Result> RecordRunAsync(ReportRunHistory run, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // A plain INSERT, not an upsert, so recording a run whose Id already exists breaks the
        // primary key and throws.
        cmd.CommandText = @"
            INSERT INTO loft_report_run_history
                (id, schedule_id, started_at, completed_at, status, format, file_size_bytes, error_message, recipients_notified)
            VALUES
                (@id, @scheduleId, @startedAt, @completedAt, @status, @format, @fileSize, @errorMsg, @recipientsNotified)
        ";
        cmd.Parameters.AddWithValue("@id", run.Id.ToString());
        cmd.Parameters.AddWithValue("@scheduleId", run.ScheduleId.ToString());
        cmd.Parameters.AddWithValue("@startedAt", run.StartedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@completedAt", run.CompletedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@status", run.Status);
        cmd.Parameters.AddWithValue("@format", run.Format);
        // A null FileSizeBytes is stored as NULL, which GetRunHistoryAsync reads back as null.
        cmd.Parameters.AddWithValue("@fileSize", run.FileSizeBytes.HasValue ? run.FileSizeBytes.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@errorMsg", run.ErrorMessage ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@recipientsNotified", run.RecipientsNotified);

        await cmd.ExecuteNonQueryAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Get run history for a schedule (most recent first).
    /// </summary>
    public async Task<IReadOnlyList<ReportRunHistory>> GetRunHistoryAsync(Guid scheduleId, int limit = 10, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var cmd = _connection!.CreateCommand();
        // Sorted by the started_at text with most recent first, and capped at limit rows (default
        // 10). A negative limit means no upper bound in SQLite, so every run for the schedule is
        // returned.
        cmd.CommandText = @"
            SELECT * FROM loft_report_run_history
            WHERE schedule_id = @scheduleId
            ORDER BY started_at DESC
            LIMIT @limit
        ";
        cmd.Parameters.AddWithValue("@scheduleId", scheduleId.ToString());
        cmd.Parameters.AddWithValue("@limit", limit);

        var runs = new List<ReportRunHistory>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The columns map back one to one to the fields written by RecordRunAsync. Each
            // nullable column is checked with IsDBNull before it is read, so stored NULLs become
            // null properties.
            runs.Add(new ReportRunHistory
            {
                Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                ScheduleId = Guid.Parse(reader.GetString(reader.GetOrdinal("schedule_id"))),
                StartedAt = ReadInstant(reader.GetString(reader.GetOrdinal("started_at"))),
                CompletedAt = reader.IsDBNull(reader.GetOrdinal("completed_at"))
                    ? null
                    : ReadInstant(reader.GetString(reader.GetOrdinal("completed_at"))),
                Status = reader.GetString(reader.GetOrdinal("status")),
                Format = reader.GetString(reader.GetOrdinal("format")),
                FileSizeBytes = reader.IsDBNull(reader.GetOrdinal("file_size_bytes"))
                    ? null
                    : reader.GetInt64(reader.GetOrdinal("file_size_bytes")),
                ErrorMessage = reader.IsDBNull(reader.GetOrdinal("error_message"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("error_message")),
                RecipientsNotified = reader.GetInt32(reader.GetOrdinal("recipients_notified"))
            });
        }

        return runs.AsReadOnly();
    }

    /// <summary>
    /// Expects a reader already on a loft_report_schedules row. Guid.Parse throws if an id column
    /// holds text that is not a Guid, so rows are assumed to have been written by
    /// SaveScheduleAsync.
    /// </summary>
    private static ReportSchedule ReadSchedule(SqliteDataReader reader)
    {
        var recipientsJson = reader.GetString(reader.GetOrdinal("recipients"));
        // If the stored JSON is the literal null, Deserialize returns null and the schedule gets
        // an empty recipient list.
        var recipients = JsonSerializer.Deserialize<List<string>>(recipientsJson) ?? new List<string>();

        return new ReportSchedule
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            OrgId = Guid.Parse(reader.GetString(reader.GetOrdinal("org_id"))),
            Name = reader.GetString(reader.GetOrdinal("name")),
            CronExpression = reader.GetString(reader.GetOrdinal("cron_expression")),
            Definition = new ReportDefinition
            {
                Template = reader.GetString(reader.GetOrdinal("template")),
                InterfaceId = reader.IsDBNull(reader.GetOrdinal("interface_id"))
                    ? null
                    : Guid.Parse(reader.GetString(reader.GetOrdinal("interface_id"))),
                OrgId = reader.IsDBNull(reader.GetOrdinal("filter_org_id"))
                    ? null
                    : Guid.Parse(reader.GetString(reader.GetOrdinal("filter_org_id"))),
                MessageType = reader.IsDBNull(reader.GetOrdinal("message_type"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("message_type")),
                LookbackWindow = TimeSpan.FromSeconds(reader.GetInt64(reader.GetOrdinal("lookback_window_seconds")))
            },
            Recipients = recipients,
            Format = reader.GetString(reader.GetOrdinal("format")),
            Enabled = reader.GetInt64(reader.GetOrdinal("enabled")) == 1,
            CreatedAt = ReadInstant(reader.GetString(reader.GetOrdinal("created_at"))),
            LastRunAt = reader.IsDBNull(reader.GetOrdinal("last_run_at"))
                ? null
                : ReadInstant(reader.GetString(reader.GetOrdinal("last_run_at"))),
            NextRunAt = reader.IsDBNull(reader.GetOrdinal("next_run_at"))
                ? null
                : ReadInstant(reader.GetString(reader.GetOrdinal("next_run_at")))
        };
    }

    /// <summary>
    /// Parses text written with the "O" format using invariant culture. RoundtripKind restores the
    /// kind: a trailing Z gives a UTC value, an offset gives a local value, and no suffix gives an
    /// unspecified one.
    /// </summary>
    private static DateTime ReadInstant(string value)
        => DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Called at the start of every public method, so the schema is created before the first query.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (!_initialized) await InitializeAsync();
    }

    /// <summary>
    /// The null-conditional call makes this a no-op when InitializeAsync never opened a connection.
    /// </summary>
    public void Dispose() => _connection?.Dispose();
}
