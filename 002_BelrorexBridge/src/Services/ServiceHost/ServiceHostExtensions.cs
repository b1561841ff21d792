using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog.Extensions.Logging;
using Belrorex.Loft.Extensions;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Extension methods on <see cref="IServiceCollection"/> and <see cref="IHostBuilder"/>
/// for registering Belrorex Bridge as a Windows Service or Linux systemd service.
/// </summary>
public static class ServiceHostExtensions
{
    /// <summary>
    /// Registers all Belrorex Loft service-mode services: configuration, ingestion pipeline,
    /// <see cref="HttpClient"/> factory, rotating file log, and health endpoint host.
    /// </summary>
    public static IServiceCollection AddServiceHosting(
        this IServiceCollection services,
        ServiceHostConfig config)
    {
        // The instance itself is registered, so every consumer shares the one object parsed at
        // startup.
        services.AddSingleton(config);

        // Windows Event Log writer.
        services.AddSingleton<EventLogWriter>();

        // Core ingestion pipeline.
        services.AddLoftIngestion();

        // HttpClient factory used by the alert channels.
        services.AddHttpClient();

        // Rotating file log: the host's log goes to that day's file in log.path, named as LogFileNaming names it
        // (NLog's ${shortdate} is yyyy-MM-dd); FileLogRotationService keeps the folder and its retention.
        var fileLog = new NLog.Config.LoggingConfiguration();
        fileLog.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal,
            new NLog.Targets.FileTarget("file") { FileName = Path.Combine(config.Log.Path, "belrorex-loft-${shortdate}.log") });
        services.AddLogging(logging => logging.AddNLog(fileLog));

        // Background services.
        services.AddHostedService<FileLogRotationService>();
        // Hosted services start in registration order and stop in reverse. Source ingestion
        // therefore begins before alert channels are registered, and it is stopped after them.
        services.AddHostedService<HealthEndpointService>();
        services.AddHostedService<SourceIngestionHostedService>();
        services.AddHostedService<BusConsumerHostedService>();
        services.AddHostedService<ServiceAlertingStartupService>();
        services.AddHostedService<DeadInterfaceAlertService>();

        return services;
    }

    /// <summary>
    /// Configures the host for Windows Service mode on Windows or systemd on Linux.
    /// Detects the platform at runtime and applies the correct lifetime.
    /// </summary>
    public static IHostBuilder UseServiceMode(this IHostBuilder host, ServiceArgs args)
    {
        // Both lifetimes take effect only when the process is launched by the Windows service
        // manager or systemd. From a console the host runs normally.
        if (OperatingSystem.IsWindows())
        {
            host.UseWindowsService(options =>
            {
                options.ServiceName = "BelrorexLoft";
            });
        }
        else
        {
            host.UseSystemd();
        }

        return host;
    }
}
