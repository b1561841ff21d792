using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Message source that polls a database staging table for new rows.
/// Supports SQL Server and PostgreSQL via ADO.NET provider pattern.
/// Rows are processed in batches with content from a designated column.
/// </summary>
public sealed class DatabasePollSource : IMessageSource, IAsyncDisposable, IHealthCheckable
{
    private readonly DatabasePollSourceOptions _options;
    private readonly ILogger<DatabasePollSource> _logger;
    private readonly Func<DbConnection>? _connectionFactory;
    private long _watermark;
    private long _pendingWatermark;
    private readonly List<long> _skippedIds = new();

    /// <inheritdoc />
    public string SourceType => "database";

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabasePollSource"/> class.
    /// </summary>
    /// <param name="options">Source configuration.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="connectionFactory">Optional factory for testability (defaults to provider-based connection).</param>
    public DatabasePollSource(
        DatabasePollSourceOptions options,
        ILogger<DatabasePollSource> logger,
        Func<DbConnection>? connectionFactory = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _connectionFactory = connectionFactory;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        _logger.LogInformation(
            "DatabasePollSource started. Provider={Provider} Table={Table} Interval={Interval}s BatchSize={BatchSize}",
            _options.Provider, _options.Table, _options.PollInterval.TotalSeconds, _options.BatchSize);

        while (!ct.IsCancellationRequested)
        {
            IReadOnlyList<StagingRow> rows;

            try
            {
                rows = await PollBatchAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error polling database staging table {Table}", _options.Table);
                // A failed poll produces an empty batch, so the loop falls through to the delay
                // and retries after PollInterval instead of ending the stream.
                rows = Array.Empty<StagingRow>();
            }

            foreach (var row in rows)
            {
                // The whole batch is yielded even when cancellation is requested, because those rows
                // were already committed and, with a status column, marked as processed.
                yield return ToIngestedMessage(row);
            }

            if (ct.IsCancellationRequested) break;

            // If we got a full batch, loop immediately without interval delay
            if (rows.Count >= _options.BatchSize)
            {
                // Skips the delay only when the batch has at least BatchSize rows after blanks are
                // dropped, so a batch that contained blanks waits the full interval.
                continue;
            }

            try
            {
                await Task.Delay(_options.PollInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <inheritdoc />
    public async Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        try
        {
            await using var conn = CreateConnection();
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            // This checks only that a connection can be opened. It does not confirm that the table
            // exists.
            cmd.CommandText = "SELECT 1";
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DatabasePollSource health check failed for {Table}", _options.Table);
            return false;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Connections are opened and disposed per call, so the instance holds nothing that needs
        // releasing.
        return ValueTask.CompletedTask;
    }

    private async Task<IReadOnlyList<StagingRow>> PollBatchAsync(CancellationToken ct)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        try
        {
            var rows = await FetchPendingRowsAsync(conn, tx, ct);

            if (rows.Count == 0 && _skippedIds.Count == 0)
            {
                // An empty batch has nothing to keep, so the transaction is ended with a rollback.
                await tx.RollbackAsync(ct);
                return Array.Empty<StagingRow>();
            }

            // Mark consumed rows
            if (_options.StatusColumn is not null)
            {
                var ids = rows.Select(r => r.Id).Concat(_skippedIds).ToList();
                await MarkRowsProcessedAsync(conn, tx, ids, ct);
            }

            // The select and the status update commit together, so rows are marked only when the
            // whole batch was read without error.
            await tx.CommitAsync(ct);
            _watermark = _pendingWatermark;

            _logger.LogDebug("Fetched and committed {Count} rows from {Table}", rows.Count, _options.Table);
            return rows;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    private async Task<List<StagingRow>> FetchPendingRowsAsync(
        DbConnection conn, DbTransaction tx, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = BuildSelectSql();
        cmd.CommandTimeout = 30;

        // Both providers bind the same parameter names. @batch feeds TOP on SQL Server and LIMIT
        // on PostgreSQL.
        AddParam(cmd, "@batch", _options.BatchSize);
        if (_options.StatusColumn is not null)
        {
            // PendingValue is assumed non-null whenever StatusColumn is set.
            AddParam(cmd, "@pending", _options.PendingValue!);
        }
        AddParam(cmd, "@watermark", _watermark);

        var rows = new List<StagingRow>();
        _pendingWatermark = _watermark;
        _skippedIds.Clear();
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            var pkOrdinal = reader.GetOrdinal(_options.PrimaryKeyColumn);
            // Convert.ToInt64 accepts any numeric key type. A non-numeric key throws, which rolls
            // back the whole batch.
            var id = Convert.ToInt64(reader.GetValue(pkOrdinal));

            // Advance watermark
            if (id > _pendingWatermark)
            {
                // The candidate watermark moves as each row is read and is applied only after the
                // transaction commits. It is never persisted, so every new instance starts at 0 and
                // first reads ids above 0.
                _pendingWatermark = id;
            }

            // A database NULL in the content column is treated as blank content.
            var contentOrdinal = reader.GetOrdinal(_options.ContentColumn);
            var content = reader.IsDBNull(contentOrdinal) ? null : reader.GetString(contentOrdinal);
            if (string.IsNullOrWhiteSpace(content))
            {
                // Blank rows are not yielded, but they move the watermark and are marked as
                // processed with the rest of the batch.
                _skippedIds.Add(id);
                continue;
            }

            var metadata = new Dictionary<string, string>
            {
                ["source_table"] = _options.Table,
                ["provider"] = _options.Provider.ToString(),
                [_options.PrimaryKeyColumn] = id.ToString()
            };

            rows.Add(new StagingRow(id, content, metadata));
        }

        return rows;
    }

    private async Task MarkRowsProcessedAsync(
        DbConnection conn, DbTransaction tx,
        IReadOnlyList<long> ids,
        CancellationToken ct)
    {
        if (ids.Count == 0) return;

        // Build IN clause from the numeric row ids
        var idList = string.Join(",", ids);
        // idList holds only formatted longs. Table and column names come straight from options and
        // are inserted into the SQL unquoted.
        var sql = $"UPDATE {_options.Table} SET {_options.StatusColumn} = @processed " +
                  $"WHERE {_options.PrimaryKeyColumn} IN ({idList})";

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.CommandTimeout = 30;
        AddParam(cmd, "@processed", _options.ProcessedValue);

        var affected = await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogDebug("Marked {Count} rows as {ProcessedValue} in {Table}", affected, _options.ProcessedValue, _options.Table);
    }

    private string BuildSelectSql()
    {
        // Build WHERE clause from parameterized conditions
        var conditions = new List<string>
        {
            $"{_options.PrimaryKeyColumn} > @watermark"
        };

        if (_options.StatusColumn is not null)
        {
            conditions.Add($"{_options.StatusColumn} = @pending");
        }

        var where = "WHERE " + string.Join(" AND ", conditions);
        // Ascending key order makes the watermark end on the highest id fetched. Together with ">
        // @watermark", this keeps each id from being returned twice.
        var orderBy = "ORDER BY " + _options.PrimaryKeyColumn + " ASC";

        return _options.Provider switch
        {
            DatabaseProvider.SqlServer =>
                $"SELECT TOP (@batch) * FROM {_options.Table} {where} {orderBy}",
            DatabaseProvider.PostgreSql =>
                $"SELECT * FROM {_options.Table} {where} {orderBy} LIMIT @batch",
            _ => throw new NotSupportedException($"Unsupported provider: {_options.Provider}")
        };
    }

    private DbConnection CreateConnection()
    {
        // A supplied factory takes precedence over Provider and ConnectionString for every
        // connection.
        if (_connectionFactory is not null)
        {
            return _connectionFactory();
        }

        return _options.Provider switch
        {
            DatabaseProvider.SqlServer => new SqlConnection(_options.ConnectionString),
            DatabaseProvider.PostgreSql => new NpgsqlConnection(_options.ConnectionString),
            _ => throw new NotSupportedException($"Unsupported provider: {_options.Provider}")
        };
    }

    private IngestedMessage ToIngestedMessage(StagingRow row)
    {
        return new IngestedMessage(
            InterfaceId: _options.InterfaceId,
            RawContent: row.Content,
            SourceType: SourceType,
            FilePath: null,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: row.Metadata);
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var param = cmd.CreateParameter();
        param.ParameterName = name;
        param.Value = value;
        cmd.Parameters.Add(param);
    }

    /// <summary>Represents a fetched row from the staging table.</summary>
    private record StagingRow(
        long Id,
        string Content,
        IReadOnlyDictionary<string, string> Metadata);
}
