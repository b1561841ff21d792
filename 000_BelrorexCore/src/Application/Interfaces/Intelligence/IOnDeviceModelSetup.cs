using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Installs a catalog model on this machine and makes it ready to answer.</summary>
public interface IOnDeviceModelSetup
{
    Task<Result<ModelInfo>> PullAndActivateAsync(
        string modelId,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken = default);
}
