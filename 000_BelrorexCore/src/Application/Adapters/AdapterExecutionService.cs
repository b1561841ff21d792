namespace Belrorex.Core.Application.Adapters;

/// <summary>
/// <see cref="IAdapterExecutionService"/> over the <see cref="AdapterRegistryFacade"/>.
/// </summary>
public sealed class AdapterExecutionService : IAdapterExecutionService
{
    private readonly AdapterRegistryFacade _registry;

    public AdapterExecutionService(AdapterRegistryFacade registry) => _registry = registry;

    /// <inheritdoc />
    public async Task<Result<string>> ExecuteAsync(string adapterName, string input, CancellationToken cancellationToken = default)
    {
        if (!_registry.TryGet(adapterName, out var adapter))
            return Result<string>.Failure(Error.Create("ADAPTER_NOT_FOUND", $"No adapter named '{adapterName}' is registered."));

        try
        {
            return Result<string>.Success(await adapter.ExecuteAsync(input, cancellationToken));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<string>.Failure(Error.Create("ADAPTER_FAILED", $"Adapter '{adapterName}' failed: {ex.Message}"));
        }
    }
}
