using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Registers the configured alert channels onto the alert provider registry at
/// startup, so <c>loft.alerting.channels</c> actually drives where alerts are delivered.
/// </summary>
/// <remarks>
/// Runs once at startup; per-source alert routing is applied right after the channels
/// are registered.
/// </remarks>
public sealed class ServiceAlertingStartupService : IHostedService
{
    private readonly ServiceHostConfig _config;
    private readonly IAlertProviderRegistry _alerts;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ServiceAlertingStartupService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceAlertingStartupService"/> class.
    /// </summary>
    public ServiceAlertingStartupService(
        ServiceHostConfig config,
        IAlertProviderRegistry alerts,
        IHttpClientFactory httpClientFactory,
        ILogger<ServiceAlertingStartupService> logger)
    {
        _config = config;
        _alerts = alerts;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Only a factory delegate is passed, so no client exists yet. Each call creates a client
        // from the named "loft-alerts" registration.
        ServiceAlertingRegistrar.RegisterChannels(
            _alerts,
            _config.Alerting,
            () => _httpClientFactory.CreateClient("loft-alerts"),
            _logger);

        // This runs after RegisterChannels so the channels exist before routing is applied. Both
        // calls are synchronous, and an exception here fails host startup.
        ServiceAlertingRegistrar.ApplySourceRouting(_alerts, _config.Alerting, _config.Sources, _logger);

        // All the work is done before returning, and StopAsync has nothing to release.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
