namespace Belrorex.Loft.Correlation;

/// <summary>
/// A message a flow should have produced but did not, found by gap detection: for example an
/// ADT^A03 discharge with no radiology result after it.
/// </summary>
public record MissingMessage
{
    /// <summary>The interface on which the expected message did not arrive.</summary>
    public required string InterfaceId { get; init; }

    /// <summary>The message type that was expected, e.g. <c>ORU^R01</c>.</summary>
    public required string ExpectedMessageType { get; init; }

    /// <summary>The message whose arrival made the missing one expected.</summary>
    public Guid TriggerMessageId { get; init; }

    /// <summary>The type of the triggering message, e.g. <c>ADT^A03</c>.</summary>
    public string? TriggerMessageType { get; init; }

    public string? PatientId { get; init; }

    /// <summary>When the triggering message was received.</summary>
    public DateTime TriggerReceivedAt { get; init; }
}
