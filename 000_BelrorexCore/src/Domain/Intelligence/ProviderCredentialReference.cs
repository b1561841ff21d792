namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// Non-secret metadata naming a provider credential held elsewhere (a customer vault): which
/// reference, which version, how it is held and its signed status.
/// </summary>
public sealed record ProviderCredentialReference
{
    public required string ReferenceId { get; init; }
    public required string Version { get; init; }

    /// <summary>When this version was issued; newer versions supersede older ones.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>present, revoked, ...</summary>
    public string Status { get; init; } = "present";

    /// <summary>The resolver kind, e.g. <c>azure-key-vault</c>.</summary>
    public string? Kind { get; init; }
    public string? ProviderId { get; init; }
    public string? TenantId { get; init; }

    /// <summary>customer-vault or device-local.</summary>
    public string CustodyMode { get; init; } = "customer-vault";
}

/// <summary>The last observed health of a credential reference; never carries secret material.</summary>
public sealed record CredentialReferenceHealth
{
    /// <summary>present, revoked, unavailable or unhealthy.</summary>
    public required string Status { get; init; }
    public string? Version { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
    public DateTimeOffset? LeaseExpiresAt { get; init; }
    public string? ReasonCode { get; init; }
}

/// <summary>Who a credential is resolved for: the provider and, for managed references, the enrolled tenant and device.</summary>
public sealed record CredentialResolutionContext
{
    public required string ProviderId { get; init; }
    public string? TenantId { get; init; }
    public string? WorkspaceId { get; init; }
    public string? DeviceId { get; init; }
}
