namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response model for SLA violations.
/// </summary>
public record SlaViolationResponse
{
    /// <summary>
    /// Interface ID
    /// </summary>
    public Guid InterfaceId { get; init; }

    /// <summary>
    /// Type of SLA breach
    /// </summary>
    public string BreachType { get; init; } = "";

    /// <summary>
    /// Threshold that was breached
    /// </summary>
    public double Threshold { get; init; }

    /// <summary>
    /// Actual value that breached the threshold
    /// </summary>
    public double ActualValue { get; init; }

    /// <summary>
    /// When the breach occurred
    /// </summary>
    public DateTime OccurredAt { get; init; }
}
