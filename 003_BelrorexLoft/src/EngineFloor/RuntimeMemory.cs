namespace Belrorex.Loft.EngineFloor;

/// <summary>The Belrorex runtime's own health: live managed heap, the configured ceiling, and GC pause
/// over a rolling window. <see cref="HeapUsedFraction"/>/<see cref="GcPauseFraction"/> are computed at
/// read time from these raw facts, never stored.</summary>
public sealed record RuntimeMemory(
    Observed<long> HeapUsedBytes,
    Observed<long> HeapMaxBytes,
    Observed<TimeSpan> GcPauseInWindow,
    TimeSpan Window)
{
    /// <summary>
    /// Window stays five minutes even while unknown, so GcPauseFraction's positive-window check
    /// still passes and its result keeps GcPauseInWindow's NotYetCollected reason. Example: a 1.5 s
    /// pause over a 5 min window gives 0.005. Heap values observed with a ceiling of 0 report
    /// CollectionFailed, since neither value carries a reason.
    /// </summary>
    public static RuntimeMemory Unknown { get; } = new(
        Observed<long>.None,
        Observed<long>.None,
        Observed<TimeSpan>.None,
        TimeSpan.FromMinutes(5));

    /// <summary><see cref="HeapUsedBytes"/>'s share of <see cref="HeapMaxBytes"/>; unobserved when
    /// either is unobserved or the ceiling is not positive.</summary>
    public Observed<double> HeapUsedFraction =>
        HeapUsedBytes.HasValue && HeapMaxBytes.HasValue && HeapMaxBytes.Value > 0
            ? Observed<double>.Of((double)HeapUsedBytes.Value / HeapMaxBytes.Value)
            : Observed<double>.Unobserved(
                HeapUsedBytes.Reason ?? HeapMaxBytes.Reason ?? UnobservedReason.CollectionFailed);

    /// <summary>GC pause within <see cref="Window"/>, as a fraction of <see cref="Window"/>.</summary>
    public Observed<double> GcPauseFraction =>
        GcPauseInWindow.HasValue && Window > TimeSpan.Zero
            ? Observed<double>.Of(GcPauseInWindow.Value / Window)
            : Observed<double>.Unobserved(
                GcPauseInWindow.Reason ?? UnobservedReason.CollectionFailed);
}
