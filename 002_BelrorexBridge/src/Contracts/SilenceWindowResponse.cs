namespace Belrorex.Bridge.Contracts;

/// <summary>
/// A silence window as the Loft silences routes return it.
/// </summary>
public record SilenceWindowResponse
{
    public required string Name { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    public string? Reason { get; init; }
    public List<string> AffectedRules { get; init; } = [];
    public bool IsActive { get; init; }
    public DateTime CreatedAt { get; init; }
}
