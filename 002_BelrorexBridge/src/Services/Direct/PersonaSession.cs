namespace Belrorex.Bridge.Services.Direct;

/// <summary>A started agent-persona session and how many <c>session.started</c> hooks ran for it.</summary>
public sealed record PersonaSession(
    string SessionId,
    string PersonaId,
    string Group,
    DateTimeOffset StartedAt,
    int HooksRun);
