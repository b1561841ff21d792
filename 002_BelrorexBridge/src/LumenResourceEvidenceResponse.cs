namespace Belrorex.Bridge;

/// <summary>
/// Host-owned resource evidence for a localized topology. Exact values remain separate
/// from their discrete pressure states so constrained and unknown hosts remain visible.
/// </summary>
public sealed record LumenResourceEvidenceResponse
{
    public required string MemoryPressure { get; init; }
    /// <summary>
    /// Exact memory figures may be null while MemoryPressure is required, so a coarse state is
    /// reported even when exact bytes are unknown.
    /// </summary>
    public long ?TotalMemoryBytes { get; init; }
    public long ?AvailableMemoryBytes { get; init; }
    public required string ThermalPressure { get; init; }
    public required string BatteryPolicy { get; init; }
    public required string HardwareAcceleration { get; init; }
    public required DateTimeOffset ObservedAt { get; init; }
    public required string EvidenceSource { get; init; }
}
