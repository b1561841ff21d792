namespace Belrorex.Loft.Flow;

/// <summary>
/// Sweeps flow series for absence, optionally limited to one interface.
/// </summary>
public interface IFlowAbsenceSweep
{
    /// <summary>
    /// When interfaceId is null, every interface's flow series is swept.
    /// </summary>
    Task<FlowSweepResult> SweepAsync(DateTime asOfUtc, string? interfaceId = null, CancellationToken ct = default);
}
