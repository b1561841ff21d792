using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Talks to the local Ollama runtime: is it up, which models it has, pulling and loading one.</summary>
public interface IOllamaModelPuller
{
    /// <summary>True when the runtime answers.</summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>Tags of the models the runtime has pulled.</summary>
    Task<Result<IReadOnlyList<string>>> ListPulledTagsAsync(CancellationToken cancellationToken = default);

    /// <summary>Pulls a model, reporting the runtime's progress lines.</summary>
    Task<Result> PullAsync(string tag, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default);

    /// <summary>Loads the model so it answers (an empty generate request).</summary>
    Task<Result> LoadAsync(string tag, CancellationToken cancellationToken = default);
}
