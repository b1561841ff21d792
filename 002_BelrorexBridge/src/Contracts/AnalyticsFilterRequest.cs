/*
 * Immutable analytics query filter; each criterion is nullable and stays null when unset.
 */
namespace Belrorex.Bridge.Contracts;

public record AnalyticsFilterRequest
{
    public Guid? InterfaceId { get; init; }
    public Guid? OrgId { get; init; }
    public DateTimeOffset? Since { get; init; }
    public DateTimeOffset? Until { get; init; }
    public string? MessageType { get; init; }
    public string? ValidationStatus { get; init; }
    /// <summary>
    /// Paging window: Limit defaults to 100 and Offset to zero when omitted.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; }
}
