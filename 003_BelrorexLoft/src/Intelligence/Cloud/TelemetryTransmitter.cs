using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Belrorex.Loft.Intelligence.Cloud.Models;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Transmits pending telemetry batches to the aggregation endpoint.
/// Each batch passes through the PHI scanner before leaving the tenant —
/// this is the last line of defense: a bug in telemetry collection that swept
/// a claim ID into a non-identifying bucket still gets caught here.
/// </summary>
public class TelemetryTransmitter : ITelemetryTransmitter
{
    private const int MaxRetriesPerBatch = 3;

    private readonly ITelemetryOutbox _outbox;
    private readonly IConsentChecker _consentChecker;
    private readonly IPhiScanner _phiScanner;
    private readonly HttpClient _httpClient;
    private readonly TelemetryTransmissionOptions _options;
    private readonly ILogger<TelemetryTransmitter> _logger;

    public TelemetryTransmitter(
        ITelemetryOutbox outbox,
        IConsentChecker consentChecker,
        IPhiScanner phiScanner,
        HttpClient httpClient,
        TelemetryTransmissionOptions options,
        ILogger<TelemetryTransmitter> logger)
    {
        _outbox = outbox;
        _consentChecker = consentChecker;
        _phiScanner = phiScanner;
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task TransmitPendingAsync(CancellationToken ct = default)
    {
        // Consent is mandatory. If it is disabled, anything still in the local
        // outbox must be discarded rather than transmitted later.
        if (!_consentChecker.IsTransmissionEnabled)
        {
            // Revoking consent clears the outbox, so nothing collected earlier can be sent once
            // consent returns.
            var purged = await _outbox.PurgeAllAsync(ct);
            if (purged > 0)
                _logger.LogInformation("Telemetry consent revoked — purged {Purged} records from the local outbox", purged);
            else
                _logger.LogDebug("Telemetry transmission disabled by consent settings — skipping");
            return;
        }

        // Without an endpoint there's nothing to send to — skip rather than
        // posting to an empty URL.
        if (string.IsNullOrWhiteSpace(_options.EndpointUrl))
        {
            _logger.LogDebug("Telemetry transmission disabled — no EndpointUrl configured");
            return;
        }

        // Batches are taken one at a time until the outbox returns null; a failed batch is
        // recorded rather than retried here, so the loop moves on.
        while (!ct.IsCancellationRequested)
        {
            var batch = await _outbox.GetNextBatchAsync(ct);
            if (batch is null) break;

            await TransmitBatchAsync(batch, ct);
        }
    }

    private async Task TransmitBatchAsync(TelemetryBatchPayload batch, CancellationToken ct)
    {
        // PHI scan — this is the backstop. If any record in this batch
        // carries PHI, the ENTIRE batch is refused and recorded as a failure;
        // nothing from it is transmitted.
        var phiDetections = _phiScanner.ScanBatch(batch);
        // One detection rejects the whole batch, and it is recorded as failed so it is not picked
        // up again as pending.
        if (phiDetections.Count > 0)
        {
            _logger.LogCritical(
                "PHI detected during pre-upload scan of batch {BatchId}: {Detections}. Batch NOT transmitted.",
                batch.BatchId, string.Join("; ", phiDetections));

            await _outbox.RecordFailureAsync(batch.BatchId, "PHI detected during pre-upload scan: " + string.Join("; ", phiDetections), ct);
            return;
        }

        // Serialised once outside the retry loop; only the compressed content and request are
        // rebuilt per attempt because an HttpRequestMessage cannot be sent twice.
        var json = JsonSerializer.Serialize(batch);
        var targetUrl = _options.EndpointUrl;

        for (int attempt = 1; attempt <= MaxRetriesPerBatch; attempt++)
        {
            try
            {
                using var content = CreateGzipContent(json);
                using var request = new HttpRequestMessage(HttpMethod.Post, targetUrl);
                request.Content = content;
                if (!string.IsNullOrWhiteSpace(_options.BearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);

                var response = await _httpClient.SendAsync(request, ct);
                if (response.IsSuccessStatusCode)
                {
                    await _outbox.MarkSentAsync(batch.BatchId, ct);
                    _logger.LogInformation("Batch {BatchId} transmitted successfully ({MessageCount} messages)", batch.BatchId, batch.MessageCount);
                    return;
                }

                var body = await response.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("Batch {BatchId} transmission failed (attempt {Attempt}/{Max}): {StatusCode} {Body}",
                    batch.BatchId, attempt, MaxRetriesPerBatch, (int)response.StatusCode, body);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Batch {BatchId} transmission failed (attempt {Attempt}/{Max}): network error",
                    batch.BatchId, attempt, MaxRetriesPerBatch);
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogWarning(ex, "Batch {BatchId} transmission failed (attempt {Attempt}/{Max}): request timed out",
                    batch.BatchId, attempt, MaxRetriesPerBatch);
            }

            if (attempt < MaxRetriesPerBatch)
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct);
        }

        // Reached only when all three attempts returned a non-success status or a network error.
        await _outbox.RecordFailureAsync(batch.BatchId, $"All {MaxRetriesPerBatch} transmission attempts failed", ct);
    }

    private static HttpContent CreateGzipContent(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        var ms = new MemoryStream();
        // The gzip stream must be disposed before the buffer is read, to flush its trailer;
        // leaveOpen keeps the MemoryStream usable, and the position is rewound so the content
        // starts at the first byte.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(bytes);

        ms.Position = 0;
        return new StreamContent(ms)
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue("application/json"),
                ContentEncoding = { "gzip" }
            }
        };
    }
}
