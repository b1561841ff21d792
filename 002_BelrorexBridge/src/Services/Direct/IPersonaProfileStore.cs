namespace Belrorex.Bridge.Services.Direct;

/// <summary>Keeps agent persona profiles.</summary>
public interface IPersonaProfileStore
{
    /// <summary>Every profile, ordered by id.</summary>
    Task<IReadOnlyList<PersonaProfile>> ListAsync(CancellationToken ct = default);

    /// <summary>One profile, or null when none has that id.</summary>
    Task<PersonaProfile?> GetAsync(string personaId, CancellationToken ct = default);

    /// <summary>Adds or replaces a profile.</summary>
    Task SaveAsync(PersonaProfile profile, CancellationToken ct = default);

    /// <summary>True when <paramref name="personaId"/> can name a profile (letters, digits, '-' and '_').</summary>
    bool IsValidId(string personaId);
}
