namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// Extensible telemetry record conforming to Pigeon Telemetry Schema v1.
/// Designed for forward compatibility with new record types without collector updates.
/// </summary>
/// <param name="RecordId">Unique identifier for this record within the installation.</param>
/// <param name="Type">Record type. Human feedback (personality_signal, annotation, etc.)
///   and distillation pipeline inputs (feedback_event, decision_observation) are
///   distinguished by type within the same telemetry wire format.</param>
/// <param name="Timestamp">Timestamp in de-identified internal precision
///   (machine-local DateTimeOffset; no wall-clock disclosure).</param>
/// <param name="PayloadJson">Opaque JSON payload whose shape is determined by Type.
///   See Pigeon Telemetry Schema v1 for per-type definitions.</param>
/// <param name="StructureFingerprint">Merkle-tree sub-tree hash of the payload's
///   structural form (data types, field positions, cardinalities).
///   Indexes traverse this to match structural patterns while treating
///   specific values as opaque.</param>
public record TelemetryRecord
{
    public required string RecordId { get; init; }
    public required TelemetryType Type { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// Kept as a raw string; nothing in this record parses it or checks it against Type.
    /// </summary>
    public required string PayloadJson { get; init; }
    /// <summary>
    /// Optional here but required on MessageTemplateRecord, so check for null before matching
    /// records by fingerprint.
    /// </summary>
    public string? StructureFingerprint { get; init; }
};

/// <summary>
/// Interface metadata telemetry record.
/// Type = "interface_metadata".
/// </summary>
/// <param name="InterfaceHash">SHA-256 hex digest of normalized MSH-9 + MSH-12.</param>
/// <param name="SegmentTypes">Distinct segment type identifiers observed.</param>
/// <param name="FieldPopulationBitmap">Per-segment-type bitmap where bit N = 1 if field N
///   was populated in at least one message.</param>
/// <param name="Hl7Version">HL7 version string from MSH-12.</param>
/// <param name="VendorSignature">Sending system identifier from MSH-3.</param>
/// <param name="ZSegmentNames">List of Z-segment names observed.</param>
public record InterfaceMetadataRecord
{
    public required string InterfaceHash { get; init; }
    /// <summary>
    /// Record equality compares collection members by reference, so two records built from equal
    /// but separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<string> SegmentTypes { get; init; }
    /// <summary>
    /// Example: a "PID" entry of [false, true] means field 1 was populated in some message and
    /// field 0 in none.
    /// </summary>
    public required IReadOnlyDictionary<string, bool[]> FieldPopulationBitmap { get; init; }
    public required string Hl7Version { get; init; }
    public string? VendorSignature { get; init; }
    /// <summary>
    /// Null and an empty list are distinct values here; code reading this must handle both.
    /// </summary>
    public IReadOnlyList<string>? ZSegmentNames { get; init; }
};

/// <summary>
/// Message template telemetry record.
/// Type = "message_template" (fed to Snarr pipeline).
/// </summary>
/// <param name="StructureFingerprint">Merkle-tree sub-tree hash of message structure.</param>
/// <param name="SegmentOrdering">Ordered list of segment types (repeats preserved).</param>
/// <param name="FieldPopulationBitmaps">Per-segment-type bit vector of populated fields.</param>
/// <param name="CodedValueSystems">Set of coding systems observed in populated fields only.</param>
/// <param name="DelimiterConfig">Delimiter configuration from MSH.</param>
/// <param name="DeIdentifiedTemplate">Optional: de-identified message template structure.</param>
public record MessageTemplateRecord
{
    public required string StructureFingerprint { get; init; }
    public required IReadOnlyList<string> SegmentOrdering { get; init; }
    public required IReadOnlyDictionary<string, bool[]> FieldPopulationBitmaps { get; init; }
    public IReadOnlyList<string>? CodedValueSystems { get; init; }
    public string? DelimiterConfig { get; init; }
    public string? DeIdentifiedTemplate { get; init; }
};
