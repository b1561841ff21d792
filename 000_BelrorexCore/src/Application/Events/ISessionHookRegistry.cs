namespace Belrorex.Core.Application.Events;

/// <summary>
/// Hooks that run at named points of an agent-persona session (for example "session.started",
/// "session.ended"). Hooks are kept for the life of the process.
/// </summary>
public interface ISessionHookRegistry
{
    /// <summary>Adds a hook to run at <paramref name="hookPoint"/>; it receives the session id.</summary>
    void Register(string hookPoint, Func<string, CancellationToken, Task> hook);

    /// <summary>Runs every hook registered at <paramref name="hookPoint"/>, in registration order; returns how many ran.</summary>
    Task<int> InvokeAsync(string hookPoint, string sessionId, CancellationToken cancellationToken = default);
}
