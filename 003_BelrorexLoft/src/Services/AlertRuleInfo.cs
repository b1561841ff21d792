namespace Belrorex.Loft.Services;

/// <summary>
/// An alert rule as the rule service lists it: its definition and its current state.
/// </summary>
public record AlertRuleInfo
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? Description { get; init; }
    public string? InterfaceId { get; init; }
    public string? PartnerId { get; init; }
    public string? Condition { get; init; }
    public bool Enabled { get; init; } = true;

    /// <summary>"Normal", "Firing" or "Resolved".</summary>
    public string State { get; init; } = "Normal";

    public DateTime? LastEvaluatedAt { get; init; }
    public DateTime? LastFiredAt { get; init; }
    public DateTime CreatedAt { get; init; }
}
