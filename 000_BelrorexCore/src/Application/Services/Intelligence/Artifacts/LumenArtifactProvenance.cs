namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>Where a stored artifact came from.</summary>
public sealed record LumenArtifactProvenance
{
    public string CapabilityId { get; init; } = string.Empty;
    public string OperationRef { get; init; } = string.Empty;
    public IReadOnlyList<string> InputArtifactIds { get; init; } = [];
    public string? EngineVersion { get; init; }
}
