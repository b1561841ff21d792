namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>
/// A triage finding and its procedural guidance (what is wrong, why it matters, how to fix it).
/// </summary>
public sealed record TriageNarrationRequest
{
    public string FindingMessage { get; init; } = string.Empty;
    public string ProceduralWhat { get; init; } = string.Empty;
    public string ProceduralWhy { get; init; } = string.Empty;
    public required string ProceduralFix { get; init; }
    public string? Location { get; init; }
    public string? Standard { get; init; }
    public string? MessageType { get; init; }
}

/// <summary>
/// The narrated fix, the provider that wrote it and the tokens it reported.
/// </summary>
public sealed record TriageNarrationResult
{
    public required string NarratedFix { get; init; }
    public string? ProviderId { get; init; }
    public int TokensUsed { get; init; }
}
