namespace Belrorex.Loft.Enterprise;

/// <summary>
/// SLA thresholds defined for one interface.
/// </summary>
public record SlaDefinition
{
    public Guid Id { get; init; }
    public Guid InterfaceId { get; init; }
    public Guid OrgId { get; init; }
    public double UptimeTargetPercent { get; init; }
    public double MaxErrorRatePercent { get; init; }
    public int MinMessagesPerHour { get; init; }
    public int MaxProcessingMs { get; init; }
    public Guid? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
