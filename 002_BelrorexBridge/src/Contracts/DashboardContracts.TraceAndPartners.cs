/*
 * Declares immutable, init-only records for the dashboard API: trace data (latency between two
 * interfaces, expected message sequences and their steps) and partner identities (a create request
 * and the response). They hold data only and have no behaviour.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>API response for latency measurement between two interfaces</summary>
public record LatencyResponse
{
    public required string FromInterfaceId { get; init; }
    public required string FromInterfaceName { get; init; }
    public required string ToInterfaceId { get; init; }
    public required string ToInterfaceName { get; init; }
    public required string MessageType { get; init; }
    /// <summary>
    /// A plain double with no required marker, unlike the string identifiers, so it reads 0 when
    /// the initializer leaves it unset.
    /// </summary>
    public double LatencyMs { get; init; }
    public required string SourceMessageId { get; init; }
    public required string TargetMessageId { get; init; }
}

/// <summary>API response representing an expected message sequence</summary>
public record SequenceResponse
{
    public required string Name { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so a sequence created without steps can be
    /// enumerated directly.
    /// </summary>
    public List<SequenceStepResponse> Steps { get; init; } = [];
}

/// <summary>API response for a single step in a message sequence</summary>
public record SequenceStepResponse
{
    public required string MessageType { get; init; }
    public string? ExpectedInterface { get; init; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public double MaxLatencyMs { get; init; }
}

/// <summary>API request to create a partner API identity</summary>
public record CreatePartnerApiRequest
{
    public required string Name { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }
}

/// <summary>API response for a partner API identity</summary>
public record PartnerResponse
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    public string? ContactEmail { get; init; }
    /// <summary>
    /// Holds the string "unknown" unless the initializer sets another value.
    /// </summary>
    public string HealthStatus { get; init; } = "unknown";
    public double ErrorRate { get; init; }
    public long TotalMessages { get; init; }
    /// <summary>
    /// Stays null when not set, unlike CreatedAt, which falls back to default(DateTime).
    /// </summary>
    public DateTime? LastMessageAt { get; init; }
    public bool AutoDetected { get; init; }
    public DateTime CreatedAt { get; init; }
}
