namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>This device's enrollment with an organization's managed Lumen control plane.</summary>
public sealed record LumenManagedEnrollment
{
    public required string TenantId { get; init; }
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }

    /// <summary>active, pending-approval, suspended or revoked, as the control plane last said.</summary>
    public required string Status { get; init; }

    /// <summary>The account control plane the device enrolled with.</summary>
    public required string AccountBaseUrl { get; init; }
    public required DateTimeOffset EnrolledAt { get; init; }

    /// <summary>Where the device's private key is kept.</summary>
    public string KeyProtection { get; init; } = LumenPolicySyncService.KeyProtectionOwnerOnlyFile;
}
