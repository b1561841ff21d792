using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Stages;

/// <summary>
/// PostgreSQL <see cref="IStageCorrelator"/>: the persistent counterpart of
/// <see cref="InMemoryStageCorrelator"/>. Stage events are kept in <c>stage_events</c>, one row per
/// (interface, control id, stage); a repeated stage replaces the earlier row.
/// </summary>
public sealed class PostgresStageCorrelator : IStageCorrelator
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<PostgresStageCorrelator> _logger;

    public PostgresStageCorrelator(NpgsqlDataSource dataSource, ILogger<PostgresStageCorrelator> logger)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async ValueTask RecordAsync(StageEvent evt, CancellationToken ct = default)
    {
        if (evt is null) throw new ArgumentNullException(nameof(evt));

        var controlId = evt.CorrelationKey.ControlId;
        // Events without a ControlId cannot be grouped, so they are logged and dropped.
        if (string.IsNullOrEmpty(controlId))
        {
            _logger.LogDebug(
                "StageEvent skipped (no ControlId): {Source} {Stage} on {Interface}",
                evt.SourceType, evt.Stage, evt.InterfaceId);
            return;
        }

        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            @"INSERT INTO stage_events (interface_id, control_id, stage, observed_at, source_type, correlation_key, metadata)
VALUES (@interfaceId, @controlId, @stage, @observedAt, @sourceType, @key, @metadata)
ON CONFLICT (interface_id, control_id, stage) DO UPDATE
SET observed_at = EXCLUDED.observed_at,
    source_type = EXCLUDED.source_type,
    correlation_key = EXCLUDED.correlation_key,
    metadata = EXCLUDED.metadata", conn);
        cmd.Parameters.AddWithValue("interfaceId", evt.InterfaceId);
        cmd.Parameters.AddWithValue("controlId", controlId);
        cmd.Parameters.AddWithValue("stage", evt.Stage.ToString());
        cmd.Parameters.AddWithValue("observedAt", evt.ObservedAt.ToUniversalTime());
        cmd.Parameters.AddWithValue("sourceType", evt.SourceType);
        cmd.Parameters.Add("key", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(evt.CorrelationKey);
        cmd.Parameters.Add("metadata", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(evt.Metadata);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async ValueTask<MessageLifecycle?> GetAsync(string interfaceId, string controlId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            EventSelect + " WHERE interface_id = @interfaceId AND control_id = @controlId ORDER BY observed_at", conn);
        cmd.Parameters.AddWithValue("interfaceId", interfaceId);
        cmd.Parameters.AddWithValue("controlId", controlId);

        var events = new List<StageEvent>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            events.Add(Map(reader));

        // The lifecycle carries the key of its earliest event.
        return events.Count == 0 ? null : new MessageLifecycle(events[0].CorrelationKey, interfaceId, events);
    }

    public async IAsyncEnumerable<MessageLifecycle> EnumerateAsync(
        string interfaceId,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            EventSelect + " WHERE interface_id = @interfaceId ORDER BY control_id, observed_at", conn);
        cmd.Parameters.AddWithValue("interfaceId", interfaceId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        string? currentControlId = null;
        var events = new List<StageEvent>();
        while (await reader.ReadAsync(ct))
        {
            var controlId = reader.GetString(1);
            if (currentControlId is not null && controlId != currentControlId)
            {
                yield return new MessageLifecycle(events[0].CorrelationKey, interfaceId, events);
                events = new List<StageEvent>();
            }
            currentControlId = controlId;
            events.Add(Map(reader));
        }

        if (events.Count > 0)
            yield return new MessageLifecycle(events[0].CorrelationKey, interfaceId, events);
    }

    private const string EventSelect =
        "SELECT interface_id, control_id, stage, observed_at, source_type, correlation_key::text, metadata::text FROM stage_events";

    private static StageEvent Map(NpgsqlDataReader reader) => new(
        reader.GetString(0),
        Enum.Parse<InterfaceStage>(reader.GetString(2)),
        JsonSerializer.Deserialize<CorrelationKey>(reader.GetString(5))!,
        new DateTimeOffset(reader.GetDateTime(3), TimeSpan.Zero),
        reader.GetString(4),
        JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(6)) ?? new Dictionary<string, string>());
}
