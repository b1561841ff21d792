using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Core.Application.Adapters;

/// <summary>
/// At start-up, loads every <see cref="IAdapter"/> registered in DI into the <see cref="AdapterRegistryFacade"/>.
/// </summary>
public sealed class AdapterRegistryBootstrapHostedService : IHostedService
{
    private readonly AdapterRegistryFacade _registry;
    private readonly IEnumerable<IAdapter> _adapters;
    private readonly ILogger<AdapterRegistryBootstrapHostedService> _logger;

    public AdapterRegistryBootstrapHostedService(
        AdapterRegistryFacade registry,
        IEnumerable<IAdapter> adapters,
        ILogger<AdapterRegistryBootstrapHostedService> logger)
    {
        _registry = registry;
        _adapters = adapters;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var adapter in _adapters)
            _registry.Register(adapter);
        _logger.LogInformation("Adapter registry loaded {Count} adapter(s)", _registry.Names.Count);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
