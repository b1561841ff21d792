/*
 * Immutable records that carry managed-device data: a persisted continuity state with enrollment,
 * trust, the device's private JSON Web Key, the sync grant and sync progress, plus a status view,
 * an enrollment request and an organization summary. They hold data only, and since every property
 * is init-only, changes are made by copying with a with expression.
 */
using System.Text.Json;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// Private machine-local continuity state. Never clients, never broker rules,
/// never Loft. Persists only after the initial online enrollment contract
/// verifies, and only inside the authenticated chat process.
/// </summary>
public sealed record LumenManagedState
{
    /// <summary>
    /// Defaults to 1 when no value is given.
    /// </summary>
    public int ContractVersion { get; init; } = 1;
    public bool SyncEnabled { get; init; } = true;
    public required LumenManagedEnrollment Enrollment { get; init; }
    public required LumenManagedTrust Trust { get; init; }
    /// <summary>
    /// Kept as raw JSON, so the key's members stay as supplied rather than mapped to a typed model.
    /// </summary>
    public required JsonElement DevicePrivateJwk { get; init; }
    /// <summary>Short-lived Loft sync grant; rotated from each envelope.</summary>
    public required string DeviceGrant { get; init; }
    /// <summary>
    /// Zero until a revision is recorded.
    /// </summary>
    public long HighestAcceptedRevision { get; init; }
    /// <summary>
    /// Nullable so a missing envelope is null rather than an undefined default JsonElement.
    /// </summary>
    public JsonElement? Envelope { get; init; }
    public DateTimeOffset? LastSyncAttemptAt { get; init; }
    public DateTimeOffset? LastSyncedAt { get; init; }
    public string? LastErrorCode { get; init; }
    public string? LastErrorMessage { get; init; }
}

/// <summary>Fail-closed owner status; never carries secrets.</summary>
public sealed record LumenAdminStatus
{
    /// <summary>
    /// Required, so callers must set these flags explicitly even when false.
    /// </summary>
    public required bool FeatureEnabled { get; init; }
    public required string ManagementMode { get; init; }
    public required bool Enrolled { get; init; }
    public string? TenantId { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? DeviceStatus { get; init; }
    public string? KeyProtection { get; init; }
    public long? PolicyRevision { get; init; }
    public string? PolicyFreshness { get; init; }
    public DateTimeOffset? RefreshAfter { get; init; }
    public DateTimeOffset? OfflineGraceUntil { get; init; }
    public DateTimeOffset? LastSyncedAt { get; init; }
    public string? ReasonCode { get; init; }
    public string? Message { get; init; }
}

public sealed record LumenEnrollmentRequest
{
    public required string TenantId { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// The record's generated ToString prints this value along with every other property.
    /// </summary>
    public required string AccessToken { get; init; }
}

public sealed record LumenOrganizationSummary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    public required string Role { get; init; }
}
