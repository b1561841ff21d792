namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Runs the service-mode host (<c>--service</c>): a Windows Service / systemd host with the Loft
/// ingestion, health, alerting and log-rotation services, configured from the YAML file named by
/// <c>--config</c> (or the platform default).
/// </summary>
public static class ServiceModeHost
{
    /// <summary>Builds and runs the service host until it is stopped.</summary>
    public static async Task RunAsync(ServiceArgs serviceArgs, string[] args)
    {
        // A file named with --config must exist; the platform default may be absent (defaults then apply).
        var config = YamlConfigurationProvider.Load(serviceArgs.ResolvedConfigPath, optional: serviceArgs.ConfigPath is null);
        using var host = Host.CreateDefaultBuilder(args)
            .UseServiceMode(serviceArgs)
            .ConfigureServices(services => services.AddServiceHosting(config))
            .Build();
        await host.RunAsync();
    }
}
