namespace Belrorex.Bridge.Services.Direct;

/// <summary>An agent persona: who it is, the interface group it works in, and its standing instructions.</summary>
public sealed record PersonaProfile
{
    /// <summary>The persona's id; <c>PUT /v3/personas/{personaId}</c> takes it from the route.</summary>
    public string Id { get; init; } = string.Empty;
    public required string DisplayName { get; init; }

    /// <summary>The interface group the persona's sessions work in.</summary>
    public string Group { get; init; } = Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver.DefaultGroup;

    public string? Instructions { get; init; }
}
