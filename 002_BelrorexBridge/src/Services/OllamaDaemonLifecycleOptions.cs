using Microsoft.Extensions.Hosting;

namespace Belrorex.Bridge.Services;

/// <summary>Options for idle lifecycle management of the host Ollama daemon provider.</summary>
public sealed record OllamaDaemonLifecycleOptions
{
    /// <summary>When true, the monitor watches for idle and performs escalation.</summary>
    public bool IdleStopEnabled { get; init; } = true;

    /// <summary>Duration of continuous idleness required before escalation begins.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>How often the monitor checks idleness state.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Default options (monitoring enabled).</summary>
    public static OllamaDaemonLifecycleOptions Default() => new();
}
