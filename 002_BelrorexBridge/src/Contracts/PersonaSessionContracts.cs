using Belrorex.Bridge.Services.Direct;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Bridge.Contracts;

/// <summary>Starts an agent-persona session (<c>POST /v3/sessions</c>).</summary>
public record StartPersonaSessionRequest
{
    public required string PersonaId { get; init; }
}

/// <summary>A started session and the stored baselines of its persona's interface group.</summary>
public record PersonaSessionResponse(PersonaSession Session, IReadOnlyList<InterfaceBaseline> Baselines);

/// <summary>An ended session and how many <c>session.ended</c> hooks ran.</summary>
public record EndPersonaSessionResponse(string SessionId, int HooksRun);
