namespace Belrorex.Bridge.Contracts;

/// <summary>
/// An alert rule as the Loft rules routes return it: its definition and its current state.
/// </summary>
public record AlertRuleResponse
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public bool Enabled { get; init; }
    public string State { get; init; } = "Normal";
    public string? Description { get; init; }
    public string? InterfaceId { get; init; }
    public string? PartnerId { get; init; }
    public string? Condition { get; init; }
    public DateTime? LastEvaluatedAt { get; init; }
    public DateTime? LastFiredAt { get; init; }
    public DateTime CreatedAt { get; init; }
}
