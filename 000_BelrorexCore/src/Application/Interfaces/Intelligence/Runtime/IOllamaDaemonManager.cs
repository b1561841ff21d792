using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence.Runtime;

/// <summary>Sees and releases the local Ollama daemon.</summary>
public interface IOllamaDaemonManager
{
    /// <summary>The daemon's state, version and endpoint.</summary>
    Task<AiDaemonStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Frees the daemon's memory when it is running; true when anything was released.</summary>
    Task<bool> StopIfIdleAsync(CancellationToken cancellationToken = default);

    /// <summary>Releases the daemon on shutdown, whatever its idle time.</summary>
    Task ReleaseAsync(CancellationToken cancellationToken = default);
}
