namespace Belrorex.Bridge.Services.Direct;

/// <summary>An agent persona: who it is, the interface group it works in, and its standing instructions.</summary>
public sealed record PersonaProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>The interface group the persona's sessions work in.</summary>
    public string Group { get; init; } = Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver.DefaultGroup;

    public string? Instructions { get; init; }
}
