/*
 * Immutable record of a silence on an alert, holding its scope, fingerprint key, interface,
 * optional rule, reason, expiry time, and who created it and when.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public record AlertSilenceRecord
{
    public required Guid Id { get; init; }
    public required Guid AlertId { get; init; }
    public required AlertSilenceScope Scope { get; init; }
    public required string FingerprintKey { get; init; }
    public required string InterfaceId { get; init; }
    /// <summary>
    /// The only member that is nullable and not required.
    /// </summary>
    public string? RuleId { get; init; }
    public required string Reason { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public required string CreatedBy { get; init; }
    public required DateTime CreatedAt { get; init; }
}
