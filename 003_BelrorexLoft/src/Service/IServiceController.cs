/*
 * Contract for managing the host service: query its install state, register, start, stop and
 * uninstall, each returning a Result.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Service;

public interface IServiceController
{
    /// <summary>
    /// A failed query comes back as a failed Result, separate from a successful NotInstalled state.
    /// </summary>
    Task<Result<ServiceInstallState>> GetStateAsync(CancellationToken cancellationToken);
    Task<Result> RegisterAsync(CancellationToken cancellationToken);
    Task<Result> StartAsync(CancellationToken cancellationToken);
    Task<Result> StopAsync(CancellationToken cancellationToken);
    Task<Result> UninstallAsync(CancellationToken cancellationToken);
}
