/*
 * Registers usage metering with dependency injection: the database, device identity, metering
 * service and throttle as singletons sharing one UsageMeteringDb and its one-time initialization,
 * the daily aggregation and sync services as hosted background services, and the tool-usage
 * consent gate and counters per scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Belrorex.Core.Services.Telemetry;

namespace Belrorex.Bridge.Services.UsageMetering;

public static class UsageMeteringExtensions
{
    public static IServiceCollection AddUsageMetering(this IServiceCollection services)
    {
        services.AddSingleton<UsageMeteringDb>();
        services.AddSingleton<IDeviceIdentityProvider, DeviceIdentityProvider>();
        services.AddSingleton<IUsageMeteringService, UsageMeteringService>();
        services.AddSingleton<FreeTierThrottle>();
        services.AddHostedService<DailyAggregationService>();
        services.AddHostedService<UsageSyncService>();

        // Per-tool agent-harness counters, registered as scoped services.
        services.AddScoped<IConsentManager>(_ => new ConsentManager());
        services.AddScoped<IToolUsageConsentGate, ConsentToolUsageGate>();
        services.AddScoped<IToolUsageCounters, ToolUsageCounters>();

        return services;
    }
}
