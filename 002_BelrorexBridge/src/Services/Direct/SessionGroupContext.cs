namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The context bag of one request's agent-persona session (ADR-044): which session, which persona,
/// and the interface group the session works in. Set by <see cref="IPersonaSessionBridge"/>.
/// </summary>
public sealed class SessionGroupContext
{
    public string? SessionId { get; set; }
    public string? PersonaId { get; set; }

    /// <summary>The interface group the session works in; null until a session starts.</summary>
    public string? Group { get; set; }
}
