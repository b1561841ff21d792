using System.Text.Json;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>An artifact to store: its type, the codec of its body, its data class, the body and its provenance.</summary>
public sealed record LumenArtifactWriteRequest
{
    public string ArtifactType { get; init; } = string.Empty;
    public string CodecId { get; init; } = string.Empty;
    public int CodecVersion { get; init; }
    public LumenDataClass DataClass { get; init; }
    public JsonElement Body { get; init; }
    public LumenArtifactProvenance Provenance { get; init; } = new();
}
