/*
 * Bodies for the on-device model endpoints. The defaults keep missing JSON fields non-null, so an
 * absent modelId arrives as empty and fails the handler's blank check.
 */
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Endpoints;

public record OnDeviceCatalogResponse
{
    public IReadOnlyList<ModelMetadata> Models { get; init; } = [];
    public OnDeviceRecommendation Recommendation { get; init; } = new();
}

public record OnDeviceStatusResponse
{
    public bool OllamaAvailable { get; init; }
    public IReadOnlyList<string> PulledTags { get; init; } = [];
    public OnDeviceRecommendation Recommendation { get; init; } = new();
}

public record OnDeviceModelPullRequest
{
    public string ModelId { get; init; } = string.Empty;
}
