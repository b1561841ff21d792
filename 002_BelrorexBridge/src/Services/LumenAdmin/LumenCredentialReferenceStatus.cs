namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>One credential reference of the managed policy and its health; never carries secret material.</summary>
public sealed record LumenCredentialReferenceStatus
{
    public required string ReferenceId { get; init; }
    public string? ProviderId { get; init; }
    public string? Kind { get; init; }
    public required string CustodyMode { get; init; }
    public required string Version { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>present, revoked, unavailable or unhealthy.</summary>
    public required string Status { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
    public DateTimeOffset? LeaseExpiresAt { get; init; }
    public string? ReasonCode { get; init; }
}
