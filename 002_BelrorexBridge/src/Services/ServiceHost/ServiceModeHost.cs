using Belrorex.Bridge.Configuration;
using Belrorex.Loft.Metrics;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Runs the service-mode host (<c>--service</c>): a Windows Service / systemd host with the Loft
/// processor and store (local files under the data folder, <c>Belrorex:DataPath</c>), and the ingestion,
/// health, alerting and log-rotation services, configured from the YAML file named by <c>--config</c>
/// (or the platform default).
/// </summary>
public static class ServiceModeHost
{
    /// <summary>Builds and runs the service host until it is stopped.</summary>
    public static async Task RunAsync(ServiceArgs serviceArgs, string[] args)
    {
        using var host = await BuildAsync(serviceArgs, args);
        await host.RunAsync();
    }

    /// <summary>Builds the service host and prepares the Loft metrics store it records into.</summary>
    public static async Task<IHost> BuildAsync(ServiceArgs serviceArgs, string[] args)
    {
        // A file named with --config must exist; the platform default may be absent (defaults then apply).
        var config = YamlConfigurationProvider.Load(serviceArgs.ResolvedConfigPath, optional: serviceArgs.ConfigPath is null);
        var host = Host.CreateDefaultBuilder(args)
            .UseServiceMode(serviceArgs)
            .ConfigureServices((context, services) => services
                .AddLoftHostServices(context.Configuration)
                .AddLoftPersistence(context.Configuration)
                .AddServiceHosting(config))
            .Build();
        // The store's tables are created before the first message is processed (the web host's
        // LoftMonitoringService does the same).
        await host.Services.GetRequiredService<ILoftMetricsStore>().InitializeAsync();
        return host;
    }
}
