/*
 * Gathers de-identified telemetry from HL7 messages, one record type at a time, and only for the
 * types the consent manager currently allows. Each collected item is serialized to JSON and
 * appended under a lock to an in-memory batch shared by all callers. When a message leaves the
 * batch at or above BatchSizeThreshold, FlushBatchAsync snapshots and clears the batch, checks
 * consent again and passes the snapshot to the telemetry buffer for staging.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Coordinates telemetry collection from intelligence modules.
/// Receives de-identified data from Values-only extraction, consent gate, and staging buffer.
/// </summary>
public class LoftTelemetryCollector : ILoftTelemetryCollector
{
    private readonly ITelemetryConsentManager _consent;
    private readonly IMessageTemplateExtractor _templateExtractor;
    private readonly ITelemetryBuffer _buffer;
    private readonly ILogger<LoftTelemetryCollector> _logger;

    /// <summary>
    /// Shared between concurrent callers; every read or change of this list and of _batchStart
    /// happens under _batchLock.
    /// </summary>
    private readonly List<TelemetryRecord> _currentBatch = new();
    private readonly object _batchLock = new();
    /// <summary>
    /// Reset on each flush, so a batch's start time is the previous flush (or construction), not
    /// the time of its first record.
    /// </summary>
    private DateTimeOffset _batchStart = DateTimeOffset.UtcNow;

    public LoftTelemetryCollector(
        ITelemetryConsentManager consent,
        IMessageTemplateExtractor templateExtractor,
        ITelemetryBuffer buffer,
        ILogger<LoftTelemetryCollector> logger)
    {
        _consent = consent;
        _templateExtractor = templateExtractor;
        _buffer = buffer;
        _logger = logger;
    }

    /// <summary>
    /// Checked only after all of a message's records are added, so a flushed batch can exceed it.
    /// For example, 98 buffered records plus one metadata record, one template and 5 deviations
    /// give 105.
    /// </summary>
    public int BatchSizeThreshold { get; set; } = 100;

    public int CurrentBatchSize
    {
        get
        {
            lock (_batchLock) { return _currentBatch.Count; }
        }
    }

    public async Task<Result<Unit>> CollectFromMessageAsync(
        string hl7Message,
        string interfaceId,
        IReadOnlyList<ValidationPatternRecord>? validationResults = null,
        IReadOnlyList<DeviationRecord>? deviations = null)
    {
        // Extract interface metadata
        if (await _consent.IsCollectionAllowedAsync(TelemetryType.InterfaceMetadata))
        {
            var metadata = ExtractInterfaceMetadata(hl7Message, interfaceId);
            AddRecord(TelemetryType.InterfaceMetadata, metadata);
        }

        // Extract message template
        if (await _consent.IsCollectionAllowedAsync(TelemetryType.MessageTemplate))
        {
            var templateResult = await _templateExtractor.ExtractTemplateAsync(hl7Message);
            // A failed template extraction is skipped without error and does not stop the other
            // record types.
            if (templateResult.IsSuccess)
            {
                AddRecord(TelemetryType.MessageTemplate, templateResult.Value!,
                    templateResult.Value!.StructureFingerprint);
            }
        }

        // Collect validation patterns
        if (validationResults is { Count: > 0 }
            && await _consent.IsCollectionAllowedAsync(TelemetryType.ValidationPattern))
        {
            foreach (var pattern in validationResults)
            {
                AddRecord(TelemetryType.ValidationPattern, pattern);
            }
        }

        // Collect deviation fingerprints
        if (deviations is { Count: > 0 }
            && await _consent.IsCollectionAllowedAsync(TelemetryType.DeviationFingerprint))
        {
            foreach (var deviation in deviations)
            {
                AddRecord(TelemetryType.DeviationFingerprint, deviation);
            }
        }

        // Check if batch should be flushed
        if (CurrentBatchSize >= BatchSizeThreshold)
        {
            await FlushBatchAsync();
        }

        return Result<Unit>.Success(Unit.Instance);
    }

    /// <summary>
    /// Copies and clears the batch inside the lock, so records added while staging runs go into the
    /// next batch. An empty batch returns 0 without consulting consent.
    /// </summary>
    public async Task<Result<int>> FlushBatchAsync()
    {
        List<TelemetryRecord> batchToFlush;
        DateTimeOffset batchStart;

        lock (_batchLock)
        {
            if (_currentBatch.Count == 0)
            {
                return Result<int>.Success(0);
            }

            batchToFlush = new List<TelemetryRecord>(_currentBatch);
            batchStart = _batchStart;
            _currentBatch.Clear();
            _batchStart = DateTimeOffset.UtcNow;
        }

        var state = await _consent.GetConsentStateAsync();
        // The batch has already been cleared, so when consent is off at flush time these records
        // are discarded, not kept for later.
        if (!state.Enabled)
        {
            _logger.LogDebug("Telemetry consent revoked — dropped {Count} batched records", batchToFlush.Count);
            return Result<int>.Success(0);
        }

        var batch = new TelemetryBatch
        {
            BatchId = Guid.NewGuid().ToString(),
            InstallationId = state.InstallationId,
            LoftVersion = "1.0.0",
            TimestampStart = batchStart,
            TimestampEnd = DateTimeOffset.UtcNow,
            MessageCount = batchToFlush.Count,
            Records = batchToFlush
        };

        // The returned count is whatever the buffer reports as staged, which need not equal the
        // number of records in the batch.
        var stagedInserts = await _buffer.StageBatchAsync(batch);

        _logger.LogDebug("Flushed telemetry batch {BatchId} with {Count} records ({Staged} staged)",
            batch.BatchId, batchToFlush.Count, stagedInserts);

        return Result<int>.Success(stagedInserts);
    }

    private void AddRecord<T>(TelemetryType type, T payload, string? fingerprint = null)
    {
        // Serialization happens outside the lock, so the lock is held only for the list append.
        var payloadJson = JsonSerializer.Serialize(payload);

        var record = new TelemetryRecord
        {
            RecordId = Guid.NewGuid().ToString(),
            Type = type,
            Timestamp = DateTimeOffset.UtcNow,
            PayloadJson = payloadJson,
            StructureFingerprint = fingerprint
        };

        lock (_batchLock)
        {
            _currentBatch.Add(record);
        }
    }

    /// <summary>
    /// Extracts interface metadata from an HL7 message (Values-only).
    /// </summary>
    private static InterfaceMetadataRecord ExtractInterfaceMetadata(string hl7Message, string interfaceId)
    {
        // Splits segments on carriage return only, the HL7 segment terminator; a message separated
        // by bare line feeds becomes a single segment.
        var segments = hl7Message.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var segmentTypes = new List<string>();
        var bitmap = new Dictionary<string, bool[]>();
        var zSegments = new List<string>();
        // Defaults used when no MSH segment has more than 11 fields: version 2.3 and no vendor
        // signature.
        var hl7Version = "2.3";
        string? vendorSignature = null;

        // Hash the interface ID for de-identification
        var interfaceHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(interfaceId)))[..16].ToLowerInvariant();

        // interfaceHash above keeps only the first 16 hex characters (64 bits) of the SHA-256
        // digest, lowercased, so the raw interface id never enters the record.
        foreach (var segment in segments)
        {
            var fields = segment.Split('|');
            if (fields.Length == 0) continue;

            var segmentType = fields[0];
            segmentTypes.Add(segmentType);

            if (segmentType.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
            {
                zSegments.Add(segmentType);
            }

            // Extract HL7 version from MSH
            if (segmentType == "MSH" && fields.Length > 11)
            {
                // Splitting on '|' consumes MSH-1, the field separator itself, so index 11 is
                // MSH-12 (version) and index 2 is MSH-3 (sending application).
                hl7Version = fields.Length > 11 ? fields[11] : "2.3";
                vendorSignature = fields.Length > 2 ? fields[2] : null; // Sending application
            }

            // Build field population bitmap
            var fieldBitmap = new bool[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                // Entry i is true when field i is non-empty; for example "PID|1||X" gives [true,
                // true, false, true].
                fieldBitmap[i] = !string.IsNullOrEmpty(fields[i]);
            }
            // Keyed by segment name, so for repeated segments such as several OBX the last one's
            // bitmap replaces the earlier ones.
            bitmap[segmentType] = fieldBitmap;
        }

        // SegmentTypes keeps every segment in message order, repeats included, while ZSegmentNames
        // is null rather than empty when there are no Z segments.
        return new InterfaceMetadataRecord
        {
            InterfaceHash = interfaceHash,
            SegmentTypes = segmentTypes,
            FieldPopulationBitmap = bitmap,
            Hl7Version = hl7Version,
            VendorSignature = vendorSignature,
            ZSegmentNames = zSegments.Count > 0 ? zSegments : null
        };
    }
}
