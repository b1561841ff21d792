namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// One stored occurrence of an alert case: a single observation of the condition, with the
/// message context and findings captured when it was ingested.
/// </summary>
public record AlertOccurrenceRecord
{
    public required Guid Id { get; init; }
    public required Guid AlertId { get; init; }
    public required string SourceKey { get; init; }
    public required DateTime ObservedAt { get; init; }
    public required AlertDataClassification DataClassification { get; init; }
    public string? MessageControlId { get; init; }
    public string? CorrelationId { get; init; }
    public string? MessageType { get; init; }
    public required AlertDeliveryState DeliveryState { get; init; }
    public required AlertAcknowledgementState AcknowledgementState { get; init; }
    public string? AcknowledgementCode { get; init; }
    public required IReadOnlyList<AlertFindingRecord> Findings { get; init; }
}
