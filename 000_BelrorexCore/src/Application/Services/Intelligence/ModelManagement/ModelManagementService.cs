using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.ModelManagement;

/// <summary>Lists the models of the <see cref="OnDeviceModelCatalog"/>.</summary>
public sealed class ModelManagementService : IModelManagementService
{
    /// <inheritdoc />
    public Task<Result<IReadOnlyList<ModelMetadata>>> ListAvailableModelsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Result<IReadOnlyList<ModelMetadata>>.Success(OnDeviceModelCatalog.Models));
}
