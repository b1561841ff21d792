using System.Text.Json;

namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>
/// The typed result of an agent tool: a summary fit to show, machine-readable facts, the artifacts
/// it stored, the evidence and citations it rests on, and its verification.
/// </summary>
public sealed record LumenToolResult
{
    public LumenToolResultStatus Status { get; init; }

    /// <summary>Summary that holds no sensitive content.</summary>
    public string SafeSummary { get; init; } = string.Empty;

    /// <summary>Machine-readable facts of the result.</summary>
    public JsonElement? Machine { get; init; }
    public IReadOnlyList<LumenArtifactReference> Artifacts { get; init; } = [];
    public IReadOnlyList<LumenEvidenceReference> Evidence { get; init; } = [];
    public IReadOnlyList<LumenCitation> Citations { get; init; } = [];
    public LumenVerification Verification { get; init; } = new();

    /// <summary>Set when <see cref="Status"/> is <see cref="LumenToolResultStatus.Unavailable"/>.</summary>
    public LumenUnavailableReason? Unavailable { get; init; }
}
