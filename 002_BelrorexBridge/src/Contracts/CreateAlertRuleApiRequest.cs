namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Body of POST /loft/rules. Name and Type are checked by the route; the rest pass through as sent.
/// </summary>
public record CreateAlertRuleApiRequest
{
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? InterfaceId { get; init; }
    public string? PartnerId { get; init; }
    public string? Condition { get; init; }
    public bool Enabled { get; init; } = true;
}
