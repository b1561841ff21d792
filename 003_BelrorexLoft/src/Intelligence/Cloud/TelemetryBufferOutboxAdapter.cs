using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Cloud.Models;
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.Intelligence.Telemetry;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Presents the local telemetry buffer as the transmitter's outbox: the staged records of one batch
/// id become one wire batch, each record mapped from its collected form to its wire payload. A batch
/// whose transmission failed is not offered again (it stays in the buffer until retention drops it).
/// </summary>
public sealed class TelemetryBufferOutboxAdapter : ITelemetryOutbox
{
    /// <summary>Upper bound of records read per look-up; equals the buffer's maximum depth.</summary>
    private const int ReadLimit = 10_000;

    private readonly ITelemetryBuffer _buffer;
    private readonly ITelemetryConsentManager _consent;
    private readonly ILogger<TelemetryBufferOutboxAdapter> _logger;
    private readonly ConcurrentDictionary<string, IReadOnlyList<string>> _recordIdsByBatch = new(StringComparer.Ordinal);
    private static readonly string LoftVersion =
        typeof(TelemetryBufferOutboxAdapter).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public TelemetryBufferOutboxAdapter(
        ITelemetryBuffer buffer,
        ITelemetryConsentManager consent,
        ILogger<TelemetryBufferOutboxAdapter> logger)
    {
        _buffer = buffer;
        _consent = consent;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<TelemetryBatchPayload?> GetNextBatchAsync(CancellationToken ct = default)
    {
        var pending = await PendingAsync();
        if (pending.Count == 0)
            return null;

        var batchId = pending[0].BatchId;
        var records = pending.Where(r => r.BatchId == batchId).ToList();
        _recordIdsByBatch[batchId] = records.Select(r => r.Id).ToArray();

        var interfaceMetadata = new List<InterfaceMetadataPayload>();
        var validationPatterns = new List<ValidationPatternPayload>();
        var deviations = new List<DeviationPayload>();
        var templates = new List<MessageTemplatePayload>();
        var terminology = new List<TerminologyDistributionPayload>();

        foreach (var record in records)
        {
            try
            {
                switch (record.TelemetryType)
                {
                    case nameof(TelemetryType.InterfaceMetadata):
                        interfaceMetadata.Add(ToPayload(Read<InterfaceMetadataRecord>(record)));
                        break;
                    case nameof(TelemetryType.MessageTemplate):
                        templates.Add(ToPayload(Read<MessageTemplateRecord>(record)));
                        break;
                    case nameof(TelemetryType.ValidationPattern):
                        validationPatterns.Add(ToPayload(Read<ValidationPatternRecord>(record)));
                        break;
                    case nameof(TelemetryType.DeviationFingerprint):
                        deviations.Add(ToPayload(Read<DeviationRecord>(record)));
                        break;
                    case nameof(TelemetryType.TerminologyDistribution):
                        terminology.AddRange(ToPayloads(Read<TerminologyDistribution>(record)));
                        break;
                    default:
                        _logger.LogWarning("Telemetry record {RecordId} has unknown type {Type}; left out of batch {BatchId}",
                            record.Id, record.TelemetryType, batchId);
                        break;
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                _logger.LogWarning(ex, "Telemetry record {RecordId} could not be read; left out of batch {BatchId}", record.Id, batchId);
            }
        }

        var consent = await _consent.GetConsentStateAsync();
        return new TelemetryBatchPayload
        {
            BatchId = batchId,
            InstallationId = consent.InstallationId,
            LoftVersion = LoftVersion,
            TimestampStart = records.Min(r => r.CreatedAt).UtcDateTime,
            TimestampEnd = records.Max(r => r.CreatedAt).UtcDateTime,
            MessageCount = records.Count,
            InterfaceMetadata = interfaceMetadata,
            ValidationPatterns = validationPatterns,
            DeviationFingerprints = deviations,
            MessageTemplates = templates,
            TerminologyDistributions = terminology,
        };
    }

    /// <inheritdoc />
    public async Task MarkSentAsync(string batchId, CancellationToken ct = default)
    {
        if (_recordIdsByBatch.TryRemove(batchId, out var ids))
            await _buffer.MarkSentAsync(ids);
    }

    /// <inheritdoc />
    public async Task RecordFailureAsync(string batchId, string error, CancellationToken ct = default)
    {
        if (!_recordIdsByBatch.TryRemove(batchId, out var ids))
            return;
        foreach (var id in ids)
            await _buffer.RecordFailureAsync(id, error);
    }

    /// <inheritdoc />
    public async Task<int> GetPendingCountAsync(CancellationToken ct = default) =>
        (await PendingAsync()).Select(r => r.BatchId).Distinct(StringComparer.Ordinal).Count();

    /// <inheritdoc />
    public async Task<int> PurgeAllAsync(CancellationToken ct = default)
    {
        _recordIdsByBatch.Clear();
        return await _buffer.PurgeAllAsync();
    }

    /// <summary>Unsent records that never failed, oldest first.</summary>
    private async Task<IReadOnlyList<StagedTelemetryRecord>> PendingAsync() =>
        (await _buffer.GetUnsentAsync(ReadLimit)).Where(r => r.LastError is null).ToList();

    private static T Read<T>(StagedTelemetryRecord record) =>
        JsonSerializer.Deserialize<T>(record.PayloadJson)
        ?? throw new InvalidOperationException($"Telemetry record {record.Id} has an empty payload.");

    private static InterfaceMetadataPayload ToPayload(InterfaceMetadataRecord record)
    {
        // Flattened per field: "PID.3" is true when field 3 of PID was populated.
        var bitmap = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (segment, fields) in record.FieldPopulationBitmap)
            for (var i = 0; i < fields.Length; i++)
                bitmap[$"{segment}.{i}"] = fields[i];

        return new InterfaceMetadataPayload
        {
            InterfaceHash = record.InterfaceHash,
            SegmentTypes = record.SegmentTypes,
            FieldPopulationBitmap = bitmap,
            Hl7Version = record.Hl7Version,
            VendorSignature = record.VendorSignature,
            ZSegmentNames = record.ZSegmentNames ?? Array.Empty<string>(),
        };
    }

    private static MessageTemplatePayload ToPayload(MessageTemplateRecord record) => new()
    {
        StructureFingerprint = record.StructureFingerprint,
        SegmentOrdering = record.SegmentOrdering,
        FieldPopulationBitmaps = record.FieldPopulationBitmaps.ToDictionary(
            pair => pair.Key, pair => (IReadOnlyList<bool>)pair.Value, StringComparer.Ordinal),
        CodedValueSystems = record.CodedValueSystems ?? Array.Empty<string>(),
        Content = record.DeIdentifiedTemplate,
    };

    private static ValidationPatternPayload ToPayload(ValidationPatternRecord record) => new()
    {
        RuleId = record.RuleId,
        RuleName = record.RuleName,
        Passed = record.Passed,
        ErrorCode = record.ErrorCode,
        SegmentField = string.Join('.', new[] { record.SegmentLocation, record.FieldLocation }
            .Where(part => !string.IsNullOrEmpty(part))) is { Length: > 0 } location ? location : null,
        VendorSignature = record.VendorSignature,
    };

    private static DeviationPayload ToPayload(DeviationRecord record) => new()
    {
        FingerprintHash = record.FingerprintHash,
        DeviationType = record.DeviationTypeName,
        AffectedSegments = record.AffectedSegments,
        AffectedFields = record.AffectedFields,
        Severity = record.SeverityLevel,
        Timestamp = record.DetectedAt.UtcDateTime,
    };

    private static IEnumerable<TerminologyDistributionPayload> ToPayloads(TerminologyDistribution record) =>
        record.CategoryPercentages.Select(pair => new TerminologyDistributionPayload
        {
            CodeSystem = record.CodeSystem,
            Category = pair.Key,
            Percentage = pair.Value,
        });
}
