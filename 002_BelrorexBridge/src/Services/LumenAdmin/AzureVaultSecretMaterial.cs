namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// A derivative secret retrieved from a customer-owned vault. The backing secret value
/// is materialized only in bridge memory for a bounded provider lease.
/// </summary>
public sealed record AzureVaultSecretMaterial
{
    public required string Secret { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// When earlier than the configured maximum, this caps the lease end.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}
