namespace Belrorex.Core.Domain.Intelligence;

/// <summary>The local model daemon as last seen: its state, version, process and control endpoint.</summary>
public sealed record AiDaemonStatus
{
    public required AiDaemonState State { get; init; }
    public string? Version { get; init; }
    public int? Pid { get; init; }

    /// <summary>Who started the daemon; null when it is not installed.</summary>
    public AiDaemonSource? Source { get; init; }
    public string? Endpoint { get; init; }
}

/// <summary>The lifecycle states of the local model daemon.</summary>
public enum AiDaemonState
{
    Running,
    Stopped,
    NotInstalled
}

/// <summary>Who started the local model daemon: this program, or the system (a service or the user).</summary>
public enum AiDaemonSource
{
    Bootstrapped,
    System
}
