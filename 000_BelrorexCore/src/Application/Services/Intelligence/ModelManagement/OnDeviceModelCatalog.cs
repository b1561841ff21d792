using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.ModelManagement;

/// <summary>The on-device models Belrorex offers, smallest first, and the runtime tokens that serve them.</summary>
public static class OnDeviceModelCatalog
{
    /// <summary>Runtime token of models served by Ollama.</summary>
    public const string OllamaRuntime = "ollama";

    public static IReadOnlyList<ModelMetadata> Models { get; } =
    [
        new() { Id = "llama3.2-3b", DisplayName = "Llama 3.2 3B", Runtime = OllamaRuntime, Tag = "llama3.2:3b", SizeBytes = 2_019_393_189, MinimumRamGb = 8, ContextTokens = 131_072 },
        new() { Id = "qwen2.5-7b", DisplayName = "Qwen 2.5 7B", Runtime = OllamaRuntime, Tag = "qwen2.5:7b", SizeBytes = 4_683_087_332, MinimumRamGb = 16, ContextTokens = 32_768 },
        new() { Id = "qwen2.5-14b", DisplayName = "Qwen 2.5 14B", Runtime = OllamaRuntime, Tag = "qwen2.5:14b", SizeBytes = 8_988_112_040, MinimumRamGb = 32, ContextTokens = 32_768 },
    ];

    /// <summary>True when <paramref name="runtime"/> names Ollama (any case).</summary>
    public static bool IsOllamaRuntime(string? runtime) =>
        string.Equals(runtime, OllamaRuntime, StringComparison.OrdinalIgnoreCase);

    /// <summary>The catalog model with this id or tag, or null.</summary>
    public static ModelMetadata? Find(string modelId) => Models.FirstOrDefault(model =>
        string.Equals(model.Id, modelId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(model.Tag, modelId, StringComparison.OrdinalIgnoreCase));
}
