namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>A stored artifact a tool result rests on, and how it relates to the result.</summary>
public sealed record LumenEvidenceReference
{
    public string ArtifactId { get; init; } = string.Empty;
    public string Relationship { get; init; } = string.Empty;
}
