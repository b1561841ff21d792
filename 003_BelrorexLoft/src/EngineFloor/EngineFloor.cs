using Belrorex.Loft.Collection;

namespace Belrorex.Loft.EngineFloor;

/// <summary>One normalized observation about runtime behavior — never a
/// diagnosis. The caller attests the scope and the stated fields of a
/// collected snapshot are the only sources the adapter may trust.</summary>
public sealed record EngineFloorSnapshot(
    CanonicalIdentity Identity,
    DateTimeOffset ObservedAt,
    TimeSpan Window,
    HostReachability Reachability,
    ProcessLiveness Process,
    RuntimeMemory Runtime,
    MemoryPressure Memory,
    IReadOnlyList<PathCapacity> Paths,
    ChannelQueueState Channel,
    CpuSaturation Cpu)
{
    /// <summary>
    /// Window defaults to five minutes, every part starts at its Unknown value, and the path list
    /// is empty.
    /// </summary>
    public static EngineFloorSnapshot Empty(CanonicalIdentity identity, DateTimeOffset observedAt,
        TimeSpan? window = null) => new(
            identity,
            observedAt,
            window ?? TimeSpan.FromMinutes(5),
            HostReachability.Unknown,
            ProcessLiveness.Unknown,
            RuntimeMemory.Unknown,
            MemoryPressure.Unknown,
            Array.Empty<PathCapacity>(),
            ChannelQueueState.Unknown,
            CpuSaturation.Unknown);

    /// <summary>Signals this adapter actually managed to observe.</summary>
    public IReadOnlyList<string> ObservedSignals()
    {
        var observed = new List<string>();
        if (Reachability.Reachable.HasValue) observed.Add("host_reachability");
        if (Process.Running.HasValue) observed.Add("engine_process_liveness");
        if (Runtime.HeapUsedFraction.HasValue) observed.Add("engine_heap_utilization");
        if (Runtime.GcPauseInWindow.HasValue) observed.Add("engine_gc_pause");
        // Either the used fraction or the OOM-kill count is enough to count host memory pressure
        // as observed.
        if (Memory.UsedFraction.HasValue || Memory.OomKillsInWindow.HasValue) observed.Add("host_memory_pressure");
        // Counts if any single path has a free fraction, so an empty path list leaves path
        // capacity missing.
        if (Paths.Any(p => p.FreeFraction.HasValue)) observed.Add("engine_path_capacity");
        // Channel state uses the Unknown enum value rather than null to mean not observed.
        if (Channel.State != ChannelRunState.Unknown) observed.Add("engine_channel_state");
        if (Channel.Depth.HasValue) observed.Add("engine_queue_depth");
        if (Channel.OldestMessageAge.HasValue) observed.Add("engine_oldest_message_age");
        if (Cpu.UsedFraction.HasValue) observed.Add("host_cpu_saturation");
        return observed;
    }

    /// <summary>Floor signals not observed — always named, so OK is earned.</summary>
    public IReadOnlyList<string> MissingSignals()
    {
        // Matching ignores case, so a signal name that differs only in casing still counts as
        // observed.
        var observed = ObservedSignals().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A zero-depth queue legitimately has no oldest message; the read
        // succeeded, so the age is established-absent, not missing.
        if (Channel.Depth.HasValue && Channel.Depth.Value == 0) observed.Add("engine_oldest_message_age");
        // Only signals from FloorSignals.All on the Pane surface are reported, so an observed
        // name outside that list never affects the result.
        return FloorSignals.All
            .Where(s => s.Surface == FloorSignalSurface.Pane && !observed.Contains(s.Signal))
            .Select(s => s.Signal)
            .ToList();
    }
}

/// <summary>Thresholds for the Processing floor evaluator. Externalized and
/// tunable; debouncing lives in the evaluator, not here.</summary>
public sealed record EngineFloorThresholds
{
    /// <summary>
    /// Shared instance; because it is an init-only record, a with-expression returns an adjusted
    /// copy and leaves Default unchanged.
    /// </summary>
    public static EngineFloorThresholds Default { get; } = new();

    public double HeapExhaustedFraction { get; init; } = 0.95;
    public double GcThrashingPauseFraction { get; init; } = 0.25;
    public double PathFullFreeFraction { get; init; } = 0.02;
    public double HostMemoryPressureFraction { get; init; } = 0.95;
    public TimeSpan QueueStallAge { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan RecentRestartUptime { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan MaximumSnapshotAge { get; init; } = TimeSpan.FromMinutes(15);
}

/// <summary>One floor signal: its name, the surface it belongs to, what it
/// disambiguates, and its unit.</summary>
public sealed record FloorSignalDefinition(string Signal, FloorSignalSurface Surface, string Disambiguates, string Unit);

/// <summary>SDK read that could not be completed; the caller surfaces Subject,
/// never a zero. Subject names the quantity, never a value.</summary>
public sealed record RefusedCollection(string Subject, string Reason);
