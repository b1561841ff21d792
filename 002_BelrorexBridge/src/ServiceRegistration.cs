using Microsoft.Extensions.DependencyInjection.Extensions;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Services.Billing;
using Belrorex.Bridge.Services.FleetSync;
using Belrorex.Bridge.Services.Mcp;
using Belrorex.Bridge.Services.Supabase;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Bridge.Telemetry;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Application.Services.Semantic;
using Belrorex.Core.Application.Services.Validation;
using Belrorex.Core.Application.Services.VendorIntelligence;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Core.Infrastructure.Data;
using Belrorex.Core.Services.MessageGeneration;
using Belrorex.Loft.Intelligence.Telemetry;

namespace Belrorex.Bridge;

/// <summary>
/// Registers every service the Bridge's route groups, middleware and hosted services resolve that
/// <c>Program.Main</c> does not register itself. Existing <c>Add…</c> methods are called rather than
/// repeated.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>Adds the Bridge's services.</summary>
    public static IServiceCollection AddBridgeServices(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        services.AddHttpClient();
        services.AddMemoryCache();

        // Billing and entitlements. Without a Stripe secret the offline stand-in answers (unpaid
        // unless the local licence says otherwise).
        services.AddSingleton<EntitlementCapabilityContract>();
        services.AddSingleton<ISubscriptionTierResolver, SubscriptionTierResolver>();
        services.AddSingleton<ISupabaseClientFactory, SupabaseClientFactory>();
        if (string.IsNullOrWhiteSpace(configuration["Stripe:SecretKey"]))
            services.AddScoped<IStripeSubscriptionService, MockStripeSubscriptionService>();
        else
            services.AddScoped<IStripeSubscriptionService, StripeSubscriptionService>();

        // Fleet: the server side keeps agents in memory; the agent side syncs when Loft:FleetSync:Enabled.
        services.AddSingleton<IFleetRepository, InMemoryFleetRepository>();
        services.AddSingleton<IAgentIdentityService, AgentIdentityService>();
        services.AddHttpClient<IFleetSyncService, FleetSyncService>();
        services.AddHostedService<FleetSyncBackgroundService>();

        // Usage metering: local SQLite counters, daily caps, tool-usage counters and their consent gate.
        services.AddUsageMetering();

        // MCP tool advertisement.
        services.AddSingleton<IMcpToolAdvertiser, McpToolAdvertiser>();

        // First-party telemetry door. Without a configured forwarder the no-op sink stands in.
        services.TryAddSingleton<ITelemetrySink, NoopTelemetrySink>();
        services.AddSingleton<ITelemetryConsentResolver, TelemetryConsentResolver>();
        services.AddSingleton<IBridgeTelemetryEgress, BridgeTelemetryEgress>();
        services.AddScoped<ITelemetryTierResolver, EffectiveTier>();
        services.Configure<PostHogTelemetryOptions>(configuration.GetSection("PostHog"));
        services.AddSingleton<IVinBatchEgress, VinBatchEgress>();

        // Core services the engine, gateway, /v3 and Foundry-clone routes use (TryAdd: the /api route
        // groups need the same ones).
        services.TryAddSingleton<IDiagnosisDataSource, Icd10DiagnosisDataSource>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IMessageGenerationPlugin, HL7MessageGenerationPlugin>());
        services.TryAddSingleton<IVendorProfileService, VendorProfileService>();
        services.TryAddSingleton<ISemanticCheckRunner, SemanticCheckRunner>();
        services.TryAddSingleton<IMessageValidationService, MessageValidationService>();
        services.TryAddSingleton<IDeIdentificationService, DeIdentificationService>();
        services.TryAddSingleton<IPhiDetector, PhiDetector>();
        services.TryAddSingleton<ITelemetryDeIdentifier, TelemetryDeIdentifier>();
        services.TryAddSingleton<IMessageTemplateExtractor, MessageTemplateExtractor>();

        // Waiting for parts that do not compile yet (the integrator brings each in as it lands):
        //   Loft Enterprise (SsoProviderFactory, IEnterpriseRepository):
        //     services.AddBelrorexAuth(configuration, environment);
        //     services.AddAuthProvider(configuration);
        //     services.AddSingleton<IApiKeyValidator ...> comes with AddBelrorexAuth.
        //   OpenAPI (BridgeOpenApi.cs):
        //     services.AddBridgeOpenApi();
        //   Loft's AddLoft… registrations (003_BelrorexLoft/src/Extensions), with local files under the data folder:
        //     var dataPath = Configuration.BridgeDataFolder.DataPath(configuration);
        //     services.AddLoftAnalytics(Path.Combine(dataPath, "loft", "metrics.db"));
        //     services.AddLoftReporting(Path.Combine(dataPath, "loft", "metrics.db"));
        //     services.AddLoftCompliance();
        //     services.AddLoftComplianceFacade();
        //     services.AddCorrelation();
        //     services.AddLoftIntelligence(Path.Combine(dataPath, "loft", "intelligence.db"));
        //     services.AddLoftIntelligenceAdmin();
        //     services.AddLoftNetworkIntelligence(Path.Combine(dataPath, "loft", "metrics.db"), Path.Combine(dataPath, "loft", "intelligence.db"));
        //     services.AddLoftHealingFacade();
        //     services.AddLoftCommissionDriftMonitoring();
        //     services.AddLoftTradingPartners(Path.Combine(dataPath, "loft", "metrics.db"));
        //     services.AddLoftSourceConfiguration();
        //     services.AddLoftAgentTools();
        //     services.AddLoftEnterprise();
        //   Migrate (004_BelrorexMigrate): services.AddCentricityMappers();
        //     services.AddSingleton<IMigrateRunService, MigrateRunService>(); services.AddSingleton<MigrateRunJobService>();
        //     services.AddSingleton<MigrateAnalystContextStore>();
        //   Bridge services whose files wait for the above:
        //     services.AddSingleton<ILoftInterfaceManager, LoftInterfaceManager>();
        //     services.AddHostedService<LoftMonitoringService>();
        //     services.AddSingleton<InvestigationLocalBindingStore>();
        //     services.AddSingleton<IAIEffectiveSettingsService, HostedInferenceEffectiveSettingsService>();
        return services;
    }
}
