namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>The verification a tool result carries.</summary>
public sealed record LumenVerification
{
    public LumenVerificationStatus Status { get; init; }
    public string? Summary { get; init; }
    public DateTimeOffset? VerifiedAtUtc { get; init; }

    /// <summary>Artifacts the verification looked at.</summary>
    public IReadOnlyList<string> EvidenceArtifactIds { get; init; } = [];
}
