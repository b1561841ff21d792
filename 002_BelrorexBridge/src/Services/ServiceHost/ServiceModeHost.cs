using Microsoft.Extensions.DependencyInjection.Extensions;
using Belrorex.Bridge.Configuration;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Application.Services.Semantic;
using Belrorex.Core.Application.Services.Validation;
using Belrorex.Core.Application.Services.VendorIntelligence;
using Belrorex.Core.Infrastructure.Data;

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
        // A file named with --config must exist; the platform default may be absent (defaults then apply).
        var config = YamlConfigurationProvider.Load(serviceArgs.ResolvedConfigPath, optional: serviceArgs.ConfigPath is null);
        using var host = Host.CreateDefaultBuilder(args)
            .UseServiceMode(serviceArgs)
            .ConfigureServices((context, services) =>
            {
                // The Loft processor validates each message with Core's validation service.
                services.TryAddSingleton<IDiagnosisDataSource, Icd10DiagnosisDataSource>();
                services.TryAddSingleton<IVendorProfileService, VendorProfileService>();
                services.TryAddSingleton<ISemanticCheckRunner, SemanticCheckRunner>();
                services.TryAddSingleton<IMessageValidationService, MessageValidationService>();
                services.AddLoftPersistence(context.Configuration).AddServiceHosting(config);
            })
            .Build();
        await host.RunAsync();
    }
}
