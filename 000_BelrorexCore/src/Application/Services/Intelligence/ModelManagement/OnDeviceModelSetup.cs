using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.ModelManagement;

/// <summary>Pulls a catalog model into the local Ollama runtime and loads it, so it is ready to answer.</summary>
public sealed class OnDeviceModelSetup : IOnDeviceModelSetup
{
    private readonly IOllamaModelPuller _puller;
    private readonly IOllamaActivityMonitor? _activity;

    /// <param name="activity">Told when a model is loaded, so the idle stop can release it later.</param>
    public OnDeviceModelSetup(IOllamaModelPuller puller, IOllamaActivityMonitor? activity = null)
    {
        _puller = puller;
        _activity = activity;
    }

    /// <inheritdoc />
    public async Task<Result<ModelInfo>> PullAndActivateAsync(
        string modelId, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        var model = OnDeviceModelCatalog.Find(modelId);
        if (model is null)
            return Result<ModelInfo>.Failure(Error.Create("UNKNOWN_MODEL",
                $"'{modelId}' is not an on-device model. Known models: {string.Join(", ", OnDeviceModelCatalog.Models.Select(m => m.Id))}."));
        if (!await _puller.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            return Result<ModelInfo>.Failure(Error.Create("ONDEVICE_RUNTIME_OFFLINE",
                "The Ollama runtime is not running. Start Ollama and try again."));

        var pulled = await _puller.PullAsync(model.Tag, progress, cancellationToken).ConfigureAwait(false);
        if (pulled.IsFailure)
            return Result<ModelInfo>.Failure(pulled.Error);
        var loaded = await _puller.LoadAsync(model.Tag, cancellationToken).ConfigureAwait(false);
        if (loaded.IsFailure)
            return Result<ModelInfo>.Failure(loaded.Error);
        _activity?.RecordActivity();

        return Result<ModelInfo>.Success(new ModelInfo
        {
            Id = model.Id,
            Tag = model.Tag,
            Runtime = model.Runtime,
            SizeBytes = model.SizeBytes,
            Active = true,
        });
    }
}
