/*
 * Periodically pushes per-day usage aggregates from the local SQLite database to a Supabase REST
 * table and keeps its progress in sync_state. Each cycle reads the last_synced_date watermark and
 * selects aggregate rows dated after it that have a device id. It posts them as one JSON array. On
 * success it moves the watermark to the latest date sent and stamps last_cloud_contact. Failures,
 * including a missing service-role key, increase _retryCount, which GetNextDelay turns into an
 * exponential wait. A success or an empty batch resets it to zero.
 */
using Microsoft.Data.Sqlite;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Background service that syncs daily usage aggregates to cloud Supabase every ~15 minutes.
/// Updates the last_cloud_contact timestamp on successful sync (offline grace period tracker).
/// </summary>
public sealed class UsageSyncService : BackgroundService
{
    /// <summary>
    /// The wait after a cycle that succeeded or had nothing to send; backoff doubles this value.
    /// </summary>
    private static readonly TimeSpan BaseInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Upper bound on the backoff wait.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(4);

    private readonly UsageMeteringDb _db;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<UsageSyncService> _logger;
    /// <summary>
    /// Number of consecutive failed cycles. GetNextDelay and RetryCount read it.
    /// </summary>
    private int _retryCount;

    public UsageSyncService(
        UsageMeteringDb db,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<UsageSyncService> logger)
    {
        _db = db;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation during either delay throws OperationCanceledException out of this method, which
    /// ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a bit before first sync to let the app start up
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            await RunSyncAsync(stoppingToken);

            var delay = GetNextDelay();
            await Task.Delay(delay, stoppingToken);
        }
    }

    /// <summary>
    /// Never throws, because every exception, including cancellation during the POST, is caught and
    /// counted as a failed attempt. An empty batch resets the retry count without contacting the
    /// cloud, so last_cloud_contact is not updated then.
    /// </summary>
    internal async Task RunSyncAsync(CancellationToken ct = default)
    {
        try
        {
            var watermark = await GetWatermarkAsync();
            var aggregates = await GetUnsyncedAggregatesAsync(watermark);

            if (aggregates.Count == 0)
            {
                _logger.LogDebug("No new usage aggregates to sync");
                _retryCount = 0;
                return;
            }

            var payload = BuildSyncPayload(aggregates);
            var success = await SendToCloudAsync(payload, ct);

            if (success)
            {
                // The watermark becomes the greatest Date string in the batch, and the next cycle
                // selects only rows with a strictly greater date.
                var maxDate = aggregates.Max(a => a.Date);
                await UpdateWatermarkAsync(maxDate);
                await UpdateLastCloudContactAsync();
                _retryCount = 0;
                _logger.LogInformation("Synced {Count} usage aggregates to cloud", aggregates.Count);
            }
            else
            {
                _retryCount++;
                _logger.LogWarning("Usage sync failed — retry {Count}, next attempt in {Delay}",
                    _retryCount, GetNextDelay());
            }
        }
        catch (Exception ex)
        {
            _retryCount++;
            _logger.LogWarning(ex, "Usage sync error — retry {Count}", _retryCount);
        }
    }

    /// <summary>
    /// Worked values: retry 0 waits 15 minutes, 1 waits 30, 2 waits 60 and 3 waits 120. Retry 4 or
    /// more is held at 240 minutes by MaxBackoff.
    /// </summary>
    internal TimeSpan GetNextDelay()
    {
        if (_retryCount == 0)
            return BaseInterval;

        // Exponential backoff: 15m, 30m, 60m, 120m, capped at 4h
        var minutes = Math.Min(BaseInterval.TotalMinutes * Math.Pow(2, _retryCount), MaxBackoff.TotalMinutes);
        return TimeSpan.FromMinutes(minutes);
    }

    internal int RetryCount => _retryCount;

    private async Task<string?> GetWatermarkAsync()
    {
        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM sync_state WHERE key = 'last_synced_date'";
        var result = await cmd.ExecuteScalarAsync();
        // With no watermark row, the scalar is null and so is this result, so the first sync
        // selects every eligible row.
        return result as string;
    }

    private async Task<List<UsageDailyAggregate>> GetUnsyncedAggregatesAsync(string? watermark)
    {
        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // Rows whose device_id is NULL are never sent, in either branch.
        if (watermark is not null)
        {
            cmd.CommandText = """
                SELECT date, event_type, total_count, metadata_summary, device_id
                FROM usage_daily_aggregates
                WHERE date > @watermark AND device_id IS NOT NULL
                ORDER BY date, event_type
                """;
            cmd.Parameters.AddWithValue("@watermark", watermark);
        }
        else
        {
            cmd.CommandText = """
                SELECT date, event_type, total_count, metadata_summary, device_id
                FROM usage_daily_aggregates
                WHERE device_id IS NOT NULL
                ORDER BY date, event_type
                """;
        }

        var results = new List<UsageDailyAggregate>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new UsageDailyAggregate(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return results;
    }

    /// <summary>
    /// Produces a JSON array whose property names are the remote table's snake_case column names.
    /// The metadata summary is not sent.
    /// </summary>
    internal static string BuildSyncPayload(IReadOnlyList<UsageDailyAggregate> aggregates)
    {
        var rows = aggregates.Select(a => new
        {
            device_id = a.DeviceId,
            date = a.Date,
            event_type = a.EventType,
            total_count = a.TotalCount
        });
        return System.Text.Json.JsonSerializer.Serialize(rows);
    }

    private async Task<bool> SendToCloudAsync(string payload, CancellationToken ct)
    {
        var supabaseUrl = _configuration["Supabase:Url"] ?? "http://localhost:54321";
        var serviceRoleKey = _configuration["Supabase:ServiceRoleKey"] ?? "";

        // A missing key returns false, so an unconfigured install counts as a failure and backs
        // off every cycle.
        if (string.IsNullOrEmpty(serviceRoleKey))
        {
            _logger.LogDebug("No Supabase service role key configured — skipping cloud sync");
            return false;
        }

        // Each CreateClient call returns a new HttpClient, so headers added below do not pile up
        // across cycles.
        var client = _httpClientFactory.CreateClient("UsageSync");
        client.BaseAddress = new Uri(supabaseUrl);
        client.DefaultRequestHeaders.Add("apikey", serviceRoleKey);
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", serviceRoleKey);
        // Asks PostgREST to upsert on conflict, so resending a day's row updates it instead of
        // failing.
        client.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");

        var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            "/rest/v1/usage_daily_aggregates",
            content,
            ct);

        // Any non-success status counts as a failed attempt, and the response body is not read.
        return response.IsSuccessStatusCode;
    }

    private async Task UpdateWatermarkAsync(string date)
    {
        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO sync_state (key, value)
            VALUES ('last_synced_date', @date)
            """;
        cmd.Parameters.AddWithValue("@date", date);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// RunSyncAsync calls this only after a successful POST and a watermark update.
    /// </summary>
    internal async Task UpdateLastCloudContactAsync()
    {
        await using var connection = await _db.OpenConnectionAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO sync_state (key, value)
            VALUES ('last_cloud_contact', @now)
            """;
        // Stored as round-trip UTC text.
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
}
