using System.Text.Json;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>A stored artifact as read back from the store.</summary>
public sealed record LumenArtifact
{
    public LumenArtifactReference Reference { get; init; } = new();
    public string CodecId { get; init; } = string.Empty;
    public int CodecVersion { get; init; }
    public LumenDataClass DataClass { get; init; }
    public JsonElement Body { get; init; }
    public LumenArtifactProvenance Provenance { get; init; } = new();
    public DateTimeOffset CreatedAtUtc { get; init; }
}
