using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>Reference to a stored artifact. The id is the SHA-256 of the stored bytes.</summary>
public sealed record LumenArtifactReference
{
    public string ArtifactId { get; init; } = string.Empty;
    public string ArtifactType { get; init; } = string.Empty;
    public LumenDataClass DataClass { get; init; }
    public long SizeBytes { get; init; }
}
