/*
 * Defines the JSON shape of a telemetry batch and two of its element types, mapping each property
 * to a snake_case name through System.Text.Json attributes. A batch carries identifying fields, a
 * time window and a message count, plus lists of interface metadata, validation results, deviation
 * fingerprints, message templates and terminology distributions.
 */
using System.Text.Json.Serialization;

namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record TelemetryBatchPayload
{
    /// <summary>
    /// Because the property is marked required, System.Text.Json fails deserialization when
    /// batch_id is absent; the other required members behave the same way.
    /// </summary>
    [JsonPropertyName("batch_id")]
    public required string BatchId { get; init; }

    [JsonPropertyName("installation_id")]
    public required string InstallationId { get; init; }

    [JsonPropertyName("loft_version")]
    public required string LoftVersion { get; init; }

    [JsonPropertyName("timestamp_start")]
    public required DateTime TimestampStart { get; init; }

    [JsonPropertyName("timestamp_end")]
    public required DateTime TimestampEnd { get; init; }

    [JsonPropertyName("message_count")]
    public required int MessageCount { get; init; }

    /// <summary>
    /// Collections start as empty arrays, so a batch whose JSON omits these properties deserializes
    /// with empty lists rather than null.
    /// </summary>
    [JsonPropertyName("interface_metadata")]
    public IReadOnlyList<InterfaceMetadataPayload> InterfaceMetadata { get; init; } = Array.Empty<InterfaceMetadataPayload>();

    [JsonPropertyName("validation_patterns")]
    public IReadOnlyList<ValidationPatternPayload> ValidationPatterns { get; init; } = Array.Empty<ValidationPatternPayload>();

    [JsonPropertyName("deviation_fingerprints")]
    public IReadOnlyList<DeviationPayload> DeviationFingerprints { get; init; } = Array.Empty<DeviationPayload>();

    [JsonPropertyName("message_templates")]
    public IReadOnlyList<MessageTemplatePayload> MessageTemplates { get; init; } = Array.Empty<MessageTemplatePayload>();

    [JsonPropertyName("terminology_distributions")]
    public IReadOnlyList<TerminologyDistributionPayload> TerminologyDistributions { get; init; } = Array.Empty<TerminologyDistributionPayload>();
}

public record InterfaceMetadataPayload
{
    [JsonPropertyName("interface_hash")]
    public required string InterfaceHash { get; init; }

    [JsonPropertyName("segment_types")]
    public IReadOnlyList<string> SegmentTypes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Maps each key to a populated flag; defaults to an empty dictionary when the JSON omits it.
    /// </summary>
    [JsonPropertyName("field_population_bitmap")]
    public IReadOnlyDictionary<string, bool> FieldPopulationBitmap { get; init; } = new Dictionary<string, bool>();

    [JsonPropertyName("hl7_version")]
    public string? Hl7Version { get; init; }

    [JsonPropertyName("vendor_signature")]
    public string? VendorSignature { get; init; }

    [JsonPropertyName("z_segment_names")]
    public IReadOnlyList<string> ZSegmentNames { get; init; } = Array.Empty<string>();
}

public record ValidationPatternPayload
{
    [JsonPropertyName("rule_id")]
    public required string RuleId { get; init; }

    [JsonPropertyName("rule_name")]
    public required string RuleName { get; init; }

    /// <summary>
    /// ErrorCode and SegmentField are optional, so a result may carry neither, even when Passed is
    /// false.
    /// </summary>
    [JsonPropertyName("passed")]
    public required bool Passed { get; init; }

    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("segment_field")]
    public string? SegmentField { get; init; }

    /// <summary>
    /// Uses the same JSON name as on InterfaceMetadataPayload, so a single rule result can carry
    /// its own vendor signature.
    /// </summary>
    [JsonPropertyName("vendor_signature")]
    public string? VendorSignature { get; init; }
}
