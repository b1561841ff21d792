namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Outcome of a single SendMessage call. Loft doesn't know — and can't know, at send time
/// without polling — whether the message has been delivered; the call confirms receipt by
/// InfoRouter, not by downstream target. Stateful adapters can track this and correlate later.
/// </summary>
public record RhapsodySendResult
{
    public required string RouteId { get; init; }
    public string? MessageId { get; init; }
    /// <summary>
    /// When unset, this is the local UTC time at which the record was created.
    /// </summary>
    public DateTimeOffset AcceptedAt { get; init; } = DateTimeOffset.UtcNow;
}
