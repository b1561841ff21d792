namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// The closed engine-floor vocabulary: every signal the floor collects, the surface it may be
/// shown on, the ambiguity it settles and its unit. A name outside this list is refused.
/// </summary>
public static class FloorSignals
{
    /// <summary>Every floor signal, panes first.</summary>
    public static IReadOnlyList<FloorSignalDefinition> All { get; } =
    [
        new("host_reachability", FloorSignalSurface.Pane,
            "Whether the host answers at all, before any reading taken off it is trusted.", "bool"),
        new("engine_process_liveness", FloorSignalSurface.Pane,
            "Whether the engine process is running, and for how long since it last started.", "bool"),
        new("engine_heap_utilization", FloorSignalSurface.Pane,
            "Whether the runtime heap is exhausted rather than the engine simply being idle.", "fraction"),
        new("engine_gc_pause", FloorSignalSurface.Pane,
            "Whether the runtime spends the window collecting garbage instead of doing work.", "duration"),
        new("host_memory_pressure", FloorSignalSurface.Pane,
            "Whether the host is out of memory or has killed a process for it.", "fraction"),
        new("engine_path_capacity", FloorSignalSurface.Pane,
            "Whether a declared spool, queue or log path has run out of space.", "fraction"),
        new("engine_channel_state", FloorSignalSurface.Pane,
            "Whether this interface's channel is running, as opposed to the engine as a whole.", "state"),
        new("engine_queue_depth", FloorSignalSurface.Pane,
            "How much work is waiting, which alone does not say whether it moves.", "count"),
        new("engine_oldest_message_age", FloorSignalSurface.Pane,
            "Whether waiting work is moving or stuck, whatever the depth.", "duration"),
        new("host_cpu_saturation", FloorSignalSurface.SaturationFlag,
            "Whether the host is saturated; it qualifies another signal's alert and is never a cause.", "fraction"),
    ];

    /// <summary>The definition of <paramref name="signal"/> (case-insensitive), or null when it is not in the vocabulary.</summary>
    public static FloorSignalDefinition? Find(string signal) =>
        All.FirstOrDefault(definition => string.Equals(definition.Signal, signal, StringComparison.OrdinalIgnoreCase));
}
