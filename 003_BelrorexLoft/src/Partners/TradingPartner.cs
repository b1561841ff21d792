/*
 * Immutable records describe a trading partner by its sending and optional receiving application
 * and facility, with linked interface ids, a contact, an optional SLA and timestamps.
 */
namespace Belrorex.Loft.Partners;

public record TradingPartner
{
    /// <summary>
    /// There is no initializer, so Id stays Guid.Empty unless set.
    /// </summary>
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string SendingApplication { get; init; }
    public required string SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> InterfaceIds { get; init; } = [];
    public TradingPartnerContact PrimaryContact { get; init; } = new();
    public TradingPartnerSla? Sla { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public bool AutoDetected { get; init; } = false;
}

/// <summary>
/// Every parameter is optional, so the new() default for PrimaryContact yields a contact with all
/// fields null.
/// </summary>
public record TradingPartnerContact(
    string? Name = null,
    string? Email = null,
    string? Phone = null,
    string? SlackChannel = null,
    string? EscalationNotes = null);
