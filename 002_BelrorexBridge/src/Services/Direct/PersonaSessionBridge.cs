using Belrorex.Core;
using Belrorex.Core.Application.Events;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// <see cref="IPersonaSessionBridge"/> over the persona profile store and the process-wide
/// <see cref="ISessionHookRegistry"/>.
/// </summary>
public sealed class PersonaSessionBridge : IPersonaSessionBridge
{
    /// <summary>The hook point run when a session starts.</summary>
    public const string SessionStarted = "session.started";

    /// <summary>The hook point run when a session ends.</summary>
    public const string SessionEnded = "session.ended";

    private readonly IPersonaProfileStore _profiles;
    private readonly SessionGroupContext _context;
    private readonly ISessionHookRegistry _hooks;

    public PersonaSessionBridge(IPersonaProfileStore profiles, SessionGroupContext context, ISessionHookRegistry hooks)
    {
        _profiles = profiles;
        _context = context;
        _hooks = hooks;
    }

    /// <inheritdoc />
    public async Task<Result<PersonaSession>> StartAsync(string personaId, CancellationToken ct = default)
    {
        var profile = await _profiles.GetAsync(personaId, ct);
        if (profile is null)
            return Result<PersonaSession>.Failure(Error.Create("NOT_FOUND", $"No persona '{personaId}'."));

        var sessionId = Guid.NewGuid().ToString("N");
        _context.SessionId = sessionId;
        _context.PersonaId = profile.Id;
        _context.Group = profile.Group;

        var hooksRun = await _hooks.InvokeAsync(SessionStarted, sessionId, ct);
        return Result<PersonaSession>.Success(new PersonaSession(sessionId, profile.Id, profile.Group, DateTimeOffset.UtcNow, hooksRun));
    }

    /// <inheritdoc />
    public Task<int> EndAsync(string sessionId, CancellationToken ct = default) =>
        _hooks.InvokeAsync(SessionEnded, sessionId, ct);
}
