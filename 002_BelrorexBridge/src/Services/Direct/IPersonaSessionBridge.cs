using Belrorex.Core;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// Starts and ends agent-persona sessions (ADR-044): fills the request's
/// <see cref="SessionGroupContext"/> and runs the session hooks.
/// </summary>
public interface IPersonaSessionBridge
{
    /// <summary>Starts a session of <paramref name="personaId"/>; a NOT_FOUND failure when no such persona is kept.</summary>
    Task<Result<PersonaSession>> StartAsync(string personaId, CancellationToken ct = default);

    /// <summary>Ends a session; returns how many <c>session.ended</c> hooks ran.</summary>
    Task<int> EndAsync(string sessionId, CancellationToken ct = default);
}
