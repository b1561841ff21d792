/*
 * An immutable record holding one candidate alert occurrence: identity keys, source and severity
 * fields, message metadata, delivery and acknowledgement state, evidence and findings; `required`
 * members must be set in the object initializer, and all others default to null.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public record AlertOccurrenceCandidate
{
    public required string SourceKey { get; init; }

    public required string FingerprintKey { get; init; }

    public string? OrganizationId { get; init; }
    public string? WorkspaceId { get; init; }

    public required string InterfaceId { get; init; }

    public required string InterfaceName { get; init; }

    public string? FacilityName { get; init; }
    public string? ChannelName { get; init; }

    public required AlertCaseClass AlertClass { get; init; }
    public string? AlertKind { get; init; }

    public required string SourceSeverity { get; init; }

    /// <summary>
    /// The record sets no rule linking EffectiveSeverity to SourceSeverity, and the policy id and
    /// version may each be null on its own.
    /// </summary>
    public required string EffectiveSeverity { get; init; }

    public string? SeverityPolicyId { get; init; }
    public string? SeverityPolicyVersion { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// The DateTime Kind is not checked, so callers decide whether this is UTC or local time.
    /// </summary>
    public required DateTime ObservedAt { get; init; }

    public required AlertDataClassification DataClassification { get; init; }

    public string? MessageControlId { get; init; }
    public string? CorrelationId { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    public string? MessageType { get; init; }
    public string? Standard { get; init; }
    public string? StandardVersion { get; init; }
    public string? Transport { get; init; }

    public required AlertDeliveryState DeliveryState { get; init; }
    public required AlertAcknowledgementState AcknowledgementState { get; init; }
    public string? AcknowledgementCode { get; init; }

    /// <summary>
    /// EvidenceFormat is required, but EvidenceContent may still be null.
    /// </summary>
    public required string EvidenceFormat { get; init; }
    public string? EvidenceContent { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so equal findings held in separate lists
    /// make two candidates unequal.
    /// </summary>
    public required IReadOnlyList<AlertFindingRecord> Findings { get; init; }
}
