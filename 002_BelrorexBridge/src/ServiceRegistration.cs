/*
 * Builds the Bridge's dependency-injection graph in two extension methods. AddBridgeServices reads
 * a data folder from configuration, fills unset file-path settings with defaults inside it, and
 * registers the billing, fleet, metering, telemetry, auth, Loft, HL7, FHIR, Flock, AI, Migrate and
 * Lumen services. AddLoftHostServices adds the Core validation, detection and AI-settings
 * services, and AddBridgeServices calls it partway through. Most calls use TryAdd, which keeps any
 * registration made earlier for the same service type, so the order of calls decides which
 * implementation is resolved. Several file-backed stores are built at registration time with their
 * folder paths, not on first resolution.
 */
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

using Belrorex.Bridge.Configuration;
using Belrorex.Bridge.Services;
using Belrorex.Bridge.Services.AiHealth;
using Belrorex.Bridge.Services.HostedInference;
using Belrorex.Bridge.Services.LumenAdmin;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;
using Belrorex.Core.Application.Interfaces.Standards;
using Belrorex.Core.Application.Services.Intelligence.Runtime;
using Belrorex.Core.Application.Services.Intelligence.Topology;
using Belrorex.Bridge.Services.AgentRuns;
using Belrorex.Bridge.Services.Investigations;
using Belrorex.Bridge.Services.Scope;
using Belrorex.Core.Application.Interfaces.Artifacts;
using Belrorex.Core.Application.Interfaces.Capability;
using Belrorex.Core.Application.Interfaces.Catalog;
using Belrorex.Core.Application.Interfaces.Comparison;
using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Application.Interfaces.Flock;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Recipes;
using Belrorex.Core.Application.Interfaces.Standards.HL7;
using Belrorex.Core.Application.Services.Artifacts;
using Belrorex.Core.Application.Services.Capability;
using Belrorex.Core.Application.Services.Catalog;
using Belrorex.Core.Application.Services.Comparison;
using Belrorex.Core.Application.Services.Configuration;
using Belrorex.Core.Application.Services.Conformance;
using Belrorex.Core.Application.Services.Data;
using Belrorex.Core.Application.Services.Flock;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;
using Belrorex.Core.Application.Services.Intelligence.ModelManagement;
using Belrorex.Core.Application.Services.Recipes;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Flock.Orchestration;
using Belrorex.Flock.SchemaLibrary;
using Belrorex.Loft.Extensions;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Execution;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Mapping.Centricity;
using Belrorex.Migrate.Mapping.Policies;
using Belrorex.Migrate.Orchestration;
using Belrorex.Migrate.Resume;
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
        // AddMemoryCache registers with TryAdd internally, so calling it again elsewhere adds no
        // second cache.
        services.AddMemoryCache();

        // Local state lives under the data folder (Belrorex:DataPath); the settings below name files in it
        // unless they are set.
        var dataPath = BridgeDataFolder.DataPath(configuration);
        // Only the folder path is computed here; this method does not create the loft folder.
        var loftPath = Path.Combine(dataPath, "loft");
        // CreateDirectory creates the folder and any missing parents, and does nothing if the
        // folder exists. An invalid path or missing permission throws here and stops startup.
        Directory.CreateDirectory(dataPath);
        // The null-coalescing assignment writes a value only when the key is absent, so an
        // explicit setting always wins. Writing through the configuration indexer sets the value
        // on the configuration's providers, so later readers of these keys see the default.
        configuration["Loft:InterfaceRegistryPath"] ??= Path.Combine(loftPath, "interfaces.json");
        configuration["LumenAdmin:StatePath"] ??= Path.Combine(dataPath, "lumen", "managed-state.json");
        configuration["LumenCredentials:DescriptorPath"] ??= Path.Combine(dataPath, "lumen", "credential-references.json");

        // Billing and entitlements. Without a Stripe secret the offline stand-in answers (unpaid
        // unless the local licence says otherwise).
        services.AddSingleton<EntitlementCapabilityContract>();
        services.AddSingleton<ISubscriptionTierResolver, SubscriptionTierResolver>();
        services.AddSingleton<ISupabaseClientFactory, SupabaseClientFactory>();
        // Null, empty or whitespace-only values all select the first branch. Both branches are
        // scoped, so each request gets its own instance.
        if (string.IsNullOrWhiteSpace(configuration["Stripe:SecretKey"]))
            services.AddScoped<IStripeSubscriptionService, MockStripeSubscriptionService>();
        else
            services.AddScoped<IStripeSubscriptionService, StripeSubscriptionService>();

        // Fleet: the server side keeps agents in memory; the agent side syncs when Loft:FleetSync:Enabled.
        services.AddSingleton<IFleetRepository, InMemoryFleetRepository>();
        services.AddSingleton<IAgentIdentityService, AgentIdentityService>();
        // A typed client: each resolution gets a FleetSyncService built with an HttpClient from
        // the client factory, registered as transient.
        services.AddHttpClient<IFleetSyncService, FleetSyncService>();
        // The hosted service is registered whatever the Loft:FleetSync:Enabled setting says; this
        // method does not read that setting.
        services.AddHostedService<FleetSyncBackgroundService>();

        // Usage metering: local SQLite counters, daily caps, tool-usage counters and their consent gate.
        services.AddUsageMetering();
        // This is registered after AddUsageMetering with AddSingleton. When one UsageMeteringDb is
        // resolved, the last registration is used, so this SQLite file under the data folder is
        // the one in effect. The factory runs on first resolution, not here.
        services.AddSingleton(sp => new UsageMeteringDb(
            $"Data Source={Path.Combine(dataPath, "usage.db")}", sp.GetRequiredService<ILogger<UsageMeteringDb>>()));

        // MCP tool advertisement.
        services.AddSingleton<IMcpToolAdvertiser, McpToolAdvertiser>();

        // First-party telemetry door. Without a configured forwarder the no-op sink stands in.
        services.TryAddSingleton<ITelemetrySink, NoopTelemetrySink>();
        services.AddSingleton<ITelemetryConsentResolver, TelemetryConsentResolver>();
        services.AddSingleton<IBridgeTelemetryEgress, BridgeTelemetryEgress>();
        // Scoped, so the effective tier is resolved once per request scope.
        services.AddScoped<ITelemetryTierResolver, EffectiveTier>();
        // The PostHog section is bound when the options are first resolved, not at this line.
        services.Configure<PostHogTelemetryOptions>(configuration.GetSection("PostHog"));
        services.AddSingleton<IVinBatchEgress, VinBatchEgress>();

        // Core services the engine, gateway, /v3 and Foundry-clone routes use (TryAdd: the /api route
        // groups need the same ones).
        services.AddLoftHostServices(configuration);
        // TryAddEnumerable skips only an identical service and implementation pair. Other
        // IMessageGenerationPlugin implementations can sit beside it and are all returned when
        // IEnumerable of the plugin type is resolved.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IMessageGenerationPlugin, HL7MessageGenerationPlugin>());
        services.TryAddSingleton<IDeIdentificationService, DeIdentificationService>();
        services.TryAddSingleton<ITelemetryDeIdentifier, TelemetryDeIdentifier>();
        services.TryAddSingleton<IMessageTemplateExtractor, MessageTemplateExtractor>();

        // Sign-in (Supabase JWT or API key), the Loft RBAC policies, the tenant's context, and the
        // local or cloud identity provider.
        services.AddBelrorexAuth(configuration, environment);
        // The general auth setup runs first and the identity provider is added after it.
        services.AddAuthProvider(configuration);

        // OpenAPI document (served in Development by MapBridgeOpenApi).
        services.AddBridgeOpenApi();

        // Loft: AddLoft (EnableLoftPersistence) registered the repository, metrics store, alerting,
        // analytics, reporting, trading partners, correlation and network intelligence; these add
        // the rest the Loft route groups use.
        services.AddLoftIntelligence(Path.Combine(loftPath, "intelligence.db"));
        // Drift state and artifact context are kept in two separate folders under the loft path.
        services.AddLoftCommissionDriftMonitoring(Path.Combine(loftPath, "drift"), Path.Combine(loftPath, "artifact-context"));
        services.AddLoftIngestion();
        services.AddLoftAgentTools();
        services.AddLoftEnterprise();

        // HL7 tooling.
        services.TryAddSingleton<IHL7DataProviderFactory, HL7DataProviderFactory>();
        services.TryAddSingleton<IMessageDiffService, MessageDiffService>();
        // The store is built now with its lock-sessions folder, even when TryAdd discards it
        // because a registration already exists. The container does not dispose an instance it did
        // not create.
        services.TryAddSingleton<ILockSessionService>(new FileLockSessionService(Path.Combine(dataPath, "lock-sessions")));
        services.TryAddSingleton<ICatalogService, CatalogService>();
        services.TryAddSingleton<ICapabilitySignalingService, CapabilitySignalingService>();
        services.TryAddSingleton<IMultiStandardVendorDetectionService, MultiStandardVendorDetectionService>();
        // Transient, so each resolution gets a new replay service.
        services.TryAddTransient<IManifestReplayService, ManifestReplayService>();
        services.TryAddSingleton<IShareProfileValidator, ShareProfileValidator>();
        services.TryAddSingleton<IRecipeService, RecipeService>();
        // Unlike its neighbours, the recipe store gets the data folder itself rather than a
        // subfolder.
        services.TryAddSingleton<IRecipeStore>(new FileRecipeStore(dataPath));
        services.TryAddSingleton<IDataPackageManager>(new DataPackageManager(Path.Combine(dataPath, "data")));
        services.TryAddSingleton<IArtifactCatalogService, ArtifactCatalogService>();
        services.TryAddSingleton<IScopeService>(new FileScopeService(Path.Combine(dataPath, "scope")));

        // FHIR conformance.
        services.TryAddSingleton<IFhirIGService, FhirIGService>();
        services.TryAddSingleton<IConformPackSelector, ConformPackSelector>();
        services.TryAddSingleton<IConformanceService, FhirConformanceService>();
        services.TryAddSingleton<ICmsApplicabilityMatrixProvider, CmsApplicabilityMatrixProvider>();
        services.TryAddSingleton<ICmsApplicabilityMatrixCompiler, CmsApplicabilityMatrixCompiler>();
        // Projects and handoffs get separate folders under conform.
        services.TryAddSingleton<IConformProjectStore>(new FileConformProjectStore(Path.Combine(dataPath, "conform", "projects")));
        services.TryAddSingleton<IConformProjectExporter, ConformProjectExporter>();
        services.TryAddSingleton<IConformHandoffStore>(new FileConformHandoffStore(Path.Combine(dataPath, "conform", "handoffs")));
        services.TryAddSingleton<IConformHandoffImporter, ConformHandoffImporter>();

        // Flock.
        services.TryAddSingleton<ISchemaLibrary, BuiltInSchemaLibrary>();
        // The factory runs on first resolution and takes the schema library and diagnosis source
        // from the container. It fails if either has no registration by then.
        services.TryAddSingleton<IFlockOrchestrator>(sp => new FlockOrchestrator(
            sp.GetRequiredService<ISchemaLibrary>(), sp.GetRequiredService<IDiagnosisDataSource>(), Path.Combine(dataPath, "flock")));
        services.TryAddSingleton<IFlockPopulationConfigStore>(new FileFlockPopulationConfigStore(Path.Combine(dataPath, "flock", "configs")));

        // AI: provider settings and resolution, capabilities, artifacts, the agent loop and its runs,
        // on-device models (Ollama at Ollama:BaseUrl).
        services.TryAddSingleton<AiProviderErrorJournal>();
        // This forwards to the concrete singleton, so both service types return one journal.
        // Giving the interface its own implementation type would create a second journal with
        // separate state.
        services.TryAddSingleton<IAiProviderErrorJournal>(sp => sp.GetRequiredService<AiProviderErrorJournal>());
        services.TryAddSingleton<ILumenCapabilityCatalog, LumenCapabilityCatalog>();
        // Scoped: one agent loop per request scope, not shared across requests.
        services.TryAddScoped<IAgentLoopService, AgentLoopService>();
        // A single options instance, built with the path of the run-history JSON file.
        services.TryAddSingleton(new AgentRunHistoryOptions(Path.Combine(dataPath, "agent-runs.json")));
        services.TryAddSingleton<AgentRunJobService>();
        services.TryAddSingleton<LumenPlaybookCatalog>();
        services.TryAddSingleton<LumenCrossAppJourneyCatalog>();
        services.TryAddSingleton<IModelManagementService, ModelManagementService>();
        services.TryAddSingleton<IOnDeviceModelRecommender, OnDeviceModelRecommender>();
        // The loopback address is used when Ollama:BaseUrl is unset. The same value also goes to
        // the daemon manager below.
        var ollamaBaseUrl = configuration["Ollama:BaseUrl"] ?? "http://127.0.0.1:11434";
        // The puller gets its own HttpClient created here, outside the client factory, and keeps
        // it for the process lifetime as a singleton.
        services.TryAddSingleton<IOllamaModelPuller>(new OllamaModelPuller(new HttpClient(), ollamaBaseUrl));
        services.TryAddSingleton<IOnDeviceModelSetup, OnDeviceModelSetup>();
        services.TryAddSingleton<InvestigationLocalBindingStore>();

        // Migrate: Centricity mappers and exportables, runs and their jobs, the analyst and its agent tools.
        services.TryAddSingleton<ISensitiveChartPolicy, RestrictedMetaSecurityPolicy>();
        // These extension methods add their own registrations; whether they use TryAdd is not
        // decided here.
        services.AddCentricityMappers();
        services.AddCentricityExportables();
        services.TryAddSingleton<IRowSourceFactory, RowSourceFactory>();
        services.TryAddSingleton<IExportCheckpoint, CheckpointStore>();
        services.TryAddSingleton<IBulkExportOrchestrator, BulkExportOrchestrator>();
        services.TryAddSingleton<IMigrateRunService, MigrateRunService>();
        services.TryAddSingleton<MigrateRunJobService>();
        services.TryAddSingleton<MigrateAnalystContextStore>();
        services.TryAddSingleton<IMigrateAnalystService, MigrateAnalystService>();
        services.TryAddSingleton<MigrateAgentToolExecutor>();
        // Each request scope resolves the same singleton executor. This uses AddScoped rather than
        // TryAdd, so it is added beside any other IAgentToolExecutor registrations. IEnumerable of
        // the interface returns all of them, and a single resolution returns the last one
        // registered.
        services.AddScoped<IAgentToolExecutor>(sp => sp.GetRequiredService<MigrateAgentToolExecutor>());

        // Loft monitoring in the Bridge: the interface registry, the sweeps that push to the hubs, a file
        // watcher per active interface.
        services.TryAddSingleton<ILoftInterfaceManager, LoftInterfaceManager>();
        // Hosted services start in the order they are registered: fleet sync, then these two Loft
        // services, then the Ollama and Lumen policy services below.
        services.AddHostedService<LoftMonitoringService>();
        services.AddHostedService<LoftInterfaceWatchService>();
        services.TryAddSingleton<ITriageNarrationService, TriageNarrationService>();

        // AI health, capability probes, effective settings, hosted inference, topology admission, the
        // local Ollama daemon, managed (Lumen admin) policy and customer-vault credential references.
        services.TryAddSingleton<ICapabilityProber, CapabilityProber>();
        services.TryAddSingleton<EffectiveAISettingsService>();
        services.TryAddSingleton<HostedInferenceActivationResolver>();
        services.TryAddSingleton<IHostedInferenceSettingsService, HostedInferenceSettingsService>();
        services.TryAddSingleton<IAIEffectiveSettingsService, HostedInferenceEffectiveSettingsService>();
        services.TryAddSingleton<ILumenTopologyAdmissionService, LumenTopologyAdmissionService>();
        services.TryAddSingleton<IAiHealthService, AiHealthService>();
        services.TryAddSingleton<IOllamaActivityMonitor, OllamaActivityMonitor>();
        // The daemon manager uses the same base URL as the puller but a separate HttpClient.
        services.TryAddSingleton<IOllamaDaemonManager>(new OllamaDaemonManager(new HttpClient(), ollamaBaseUrl));
        // Default() is evaluated now, and that one options object is registered.
        services.TryAddSingleton(OllamaDaemonLifecycleOptions.Default());
        services.AddHostedService<OllamaDaemonLifecycleService>();
        // The section is bound once, at registration. A missing section gives a
        // default-constructed object, and later configuration changes are not seen. The same
        // object is captured by the sync service factory below.
        var lumenAdmin = configuration.GetSection(LumenAdminConfiguration.SectionName).Get<LumenAdminConfiguration>() ?? new();
        services.TryAddSingleton(lumenAdmin);
        services.TryAddSingleton(configuration.GetSection(LumenCredentialConfiguration.SectionName).Get<LumenCredentialConfiguration>() ?? new());
        services.TryAddSingleton<LumenManagedStateStore>();
        // The factory runs once for this singleton, so the sync service holds one HttpClient for
        // its lifetime.
        services.TryAddSingleton(sp => new LumenPolicySyncService(lumenAdmin, sp.GetRequiredService<LumenManagedStateStore>(), new HttpClient()));
        services.AddHostedService<LumenPolicySyncBackgroundService>();
        services.TryAddSingleton<LumenCredentialDescriptorStore>();
        services.TryAddSingleton<IAzureKeyVaultSecretReader, AzureKeyVaultSecretReader>();
        services.TryAddSingleton<AzureKeyVaultCredentialReferenceResolver>();
        services.TryAddSingleton<ICredentialResolutionContextSource, LumenCredentialResolutionContextSource>();
        services.TryAddSingleton<LumenCredentialStatusService>();

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>
    /// Adds the Core services Loft takes from its host (the web host and the service host): message
    /// validation and the standard plugins the processor recognises and reads messages with, vendor and PHI
    /// detection, FHIR validation, and the AI provider settings, resolution and artifacts its AI services use
    /// (files under the data folder).
    /// </summary>
    public static IServiceCollection AddLoftHostServices(this IServiceCollection services, IConfiguration configuration)
    {
        // This recomputes the data folder from the same configuration, so this method can also be
        // called without AddBridgeServices and still get the same folder.
        var dataPath = BridgeDataFolder.DataPath(configuration);
        // As with the path keys in AddBridgeServices, a default is written only when AI:StatePath
        // is unset.
        configuration["AI:StatePath"] ??= Path.Combine(dataPath, "ai-settings.json");
        services.TryAddSingleton<IDiagnosisDataSource, Icd10DiagnosisDataSource>();
        services.TryAddSingleton<IVendorProfileService, VendorProfileService>();
        services.TryAddSingleton<ISemanticCheckRunner, SemanticCheckRunner>();
        services.TryAddSingleton<IMessageValidationService, MessageValidationService>();
        // Enumerable registrations: a second call with the same pairs adds nothing, and other
        // plugins and extractors can be added beside these.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IStandardValidationPlugin, HL7v2StandardPlugin>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IStandardHeaderExtractor, HL7v2HeaderExtractor>());
        services.TryAddSingleton<IVendorDetectionService, VendorDetectionService>();
        services.TryAddSingleton<IPhiDetector, PhiDetector>();
        services.TryAddSingleton<IFHIRValidator, FHIRValidator>();
        services.TryAddSingleton<AIConfigurationService>();
        // This forwards to the concrete singleton, so code asking for either type shares one
        // configuration service and its state.
        services.TryAddSingleton<IAIConfigurationService>(sp => sp.GetRequiredService<AIConfigurationService>());
        services.TryAddSingleton<IAIProviderResolver, AIProviderResolver>();
        services.TryAddSingleton<IJudgeAccessPolicy, JudgeAccessPolicy>();
        services.TryAddSingleton<ISemanticReviewToolHandler, SemanticReviewToolHandler>();
        services.TryAddSingleton<LumenToolResultJsonCodec>();
        // Built at registration with the artifacts folder under lumen. If a store was already
        // registered, TryAdd discards this instance.
        services.TryAddSingleton<ILumenArtifactStore>(new FileLumenArtifactStore(Path.Combine(dataPath, "lumen", "artifacts")));
        return services;
    }
}
