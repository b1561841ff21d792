/*
 * Immutable record of one SLA breach, tying the SLA, interface and organization to the crossed
 * threshold and the measured value.
 */
namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Record of an SLA breach event.
/// </summary>
public record SlaBreach
{
    public Guid Id { get; init; }
    public Guid SlaId { get; init; }
    public Guid InterfaceId { get; init; }
    public Guid OrgId { get; init; }
    public required string BreachType { get; init; }
    public double Threshold { get; init; }
    public double ActualValue { get; init; }
    public DateTime Bucket { get; init; }
    /// <summary>
    /// No initializer, so null unless set.
    /// </summary>
    public Dictionary<string, object?> Details { get; init; }
    public DateTime CreatedAt { get; init; }
}
