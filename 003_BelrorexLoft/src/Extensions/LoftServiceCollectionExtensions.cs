using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.AI;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Agent;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Delivery;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Delivery;
using Belrorex.Core.Application.Services.Conformance.Readiness;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4;
using Belrorex.Core.Common;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Loft.Anomaly;
using Belrorex.Loft.Mllp;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Alerts.Investigation;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Intelligence.Admin;
using Belrorex.Loft.Intelligence.Cloud;
using Belrorex.Loft.Intelligence.Telemetry;
using Belrorex.Loft.Metrics;
using Belrorex.Loft.Data;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Ack;
using Belrorex.Loft.Collection;
using Belrorex.Loft.Commissioning;
using Belrorex.Loft.Commissioning.Drift;
using Belrorex.Loft.Commissioning.Drift.Monitors;
using Belrorex.Loft.Commissioning.Health;
using Belrorex.Loft.Commissioning.Reachability;
using Belrorex.Loft.Compliance;
using Belrorex.Loft.Compliance.Configuration;
using Belrorex.Loft.Compliance.Models;
using Belrorex.Loft.NetworkIntelligence;
using Belrorex.Loft.Analytics.Reports;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Contracts;
using Belrorex.Loft.Correlation;
using Belrorex.Loft.Deployment;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Evidence;
using Belrorex.Loft.Enterprise;
using Belrorex.Loft.EngineFloor;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Healing;
using Belrorex.Loft.Healing.Models;
using Belrorex.Loft.Identity;
using Belrorex.Loft.Partners;
using Belrorex.Loft.Provenance;
using Belrorex.Loft.Processing;
using Belrorex.Loft.Processing.Stages;
using Belrorex.Loft.Service;
using Belrorex.Loft.Sources.Mirth;
using Belrorex.Loft.Sources.Rhapsody;
using Belrorex.Loft.Stages;
using Belrorex.Loft.Services;
using Belrorex.Loft.Fhir;
using Belrorex.Loft.Trends;

namespace Belrorex.Loft.Extensions;

/// <summary>
/// Dependency injection extension methods for registering LOFT services.
/// </summary>
public static class LoftServiceCollectionExtensions
{
    /// <summary>
    /// Private helper that both AddLoft overloads call after the metrics store registration. Every
    /// registration here is a TryAdd, so calling it again is harmless and earlier caller
    /// registrations win.
    /// </summary>
    private static void AddLoftAcceptance(IServiceCollection services)
    {
        services.TryAddSingleton<AcceptanceRules>();
        services.TryAddSingleton<AcceptanceXmlReader>();
        services.TryAddSingleton<AcceptanceParsing>();
        services.TryAddSingleton<AcceptanceReasonCodes>();

        // Forwards to the one registered metrics store rather than creating a second instance.
        // This resolves only if ILoftMetricsStore is registered, and it fails at resolution time
        // if it is missing.
        services.TryAddSingleton<IAcceptanceMetricsStore>(sp =>
            (IAcceptanceMetricsStore)sp.GetRequiredService<ILoftMetricsStore>());

        // TryAddEnumerable skips a detector whose implementation type is already registered, so
        // calling this more than once leaves five detectors, not ten; each message format gets
        // exactly one detector in the enumerable.
        services.TryAddEnumerable(new[]
        {
            ServiceDescriptor.Singleton<IAcceptanceDetector, Hl7v2AcceptanceDetector>(),
            ServiceDescriptor.Singleton<IAcceptanceDetector, FhirAcceptanceDetector>(),
            ServiceDescriptor.Singleton<IAcceptanceDetector, NcpdpAcceptanceDetector>(),
            ServiceDescriptor.Singleton<IAcceptanceDetector, X12AcceptanceDetector>(),
            ServiceDescriptor.Singleton<IAcceptanceDetector, CcdaAcceptanceDetector>(),
        });

        services.TryAddSingleton<IAcceptanceBaselineLearner, AcceptanceBaselineLearner>();
        // The evaluator is built from the shared AcceptanceRules singleton, so both share one
        // rules instance; an earlier IAcceptanceEvaluator registration wins because of TryAdd.
        services.TryAddSingleton<IAcceptanceEvaluator>(sp =>
            new AcceptanceEvaluator(sp.GetRequiredService<AcceptanceRules>()));
        services.TryAddSingleton<IAcceptanceSweep, AcceptanceSweep>();

        // Recording stage joins the processing-stage enumerable; TryAddEnumerable keeps it from
        // being added twice when both AddLoft overloads or repeated calls reach this method.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoftProcessingStage, AcceptanceRecordingStage>());
    }

    /// <summary>
    /// Registers the Loft agent-tool composition graph: the agent-facing triage evidence
    /// (<see cref="ILoftFindingClusterer"/>, <see cref="ILoftBaselineDriftService"/>),
    /// the evidence pack assembler (<see cref="ILoftEvidencePackAssembler"/>), the remediation drafter
    /// (<see cref="ILoftRemediationDraftService"/>), and the Core <see cref="IAgentToolExecutor"/>
    /// adapter <see cref="Agent.LoftAgentToolExecutor"/>. Scoped, because the assembler depends
    /// on the scoped <see cref="ILoftProcessor"/>.
    /// </summary>
    public static IServiceCollection AddLoftAgentTools(this IServiceCollection services)
    {
        services.TryAddScoped<ILoftFindingClusterer, LoftFindingClusterer>();
        services.TryAddScoped<ILoftBaselineDriftService, LoftBaselineDriftService>();
        services.TryAddScoped<ILoftEvidencePackAssembler, EvidencePackAssembler>();
        services.TryAddScoped<ILoftRemediationDraftService, LoftRemediationDraftService>();
        // The assembler and the drafter stamp their artifacts with the clock; a host's own wins.
        services.TryAddSingleton(TimeProvider.System);
        // Plain AddScoped, unlike the lines above: calling this method twice adds a second
        // executor registration, and a single resolution then returns the last one added.
        services.AddScoped<IAgentToolExecutor, LoftAgentToolExecutor>();
        return services;
    }

    /// <summary>
    /// Registers only the analytics services (no file watcher or message processor).
    /// Use this from Core to power the Console Dashboard analytics engine without
    /// pulling in the full LOFT watcher/processing pipeline.
    /// </summary>
    /// <param name="metricsDbPath">Optional SQLite metrics DB path. Defaults to ~/.belrorex/loft/metrics.db.</param>
    public static IServiceCollection AddLoftAnalytics(this IServiceCollection services, string? metricsDbPath = null)
    {
        // Falls back to ~/.belrorex/loft/metrics.db under the user profile, the same default
        // AddLoft uses, so both point at one file unless a path is passed.
        var dbPath = metricsDbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "metrics.db");

        // The argument 5 is passed to KAnonymityFilter. AddSingleton is not TryAdd, so each call
        // to this method adds another registration, and the last one wins on single resolution.
        services.AddSingleton<KAnonymityFilter>(_ => new KAnonymityFilter(5));

        // One shared SQLite connection for the whole container. It is created and opened lazily on
        // first resolution, so a bad path shows up at that time rather than at registration.
        services.TryAddSingleton<Microsoft.Data.Sqlite.SqliteConnection>(_ =>
        {
            var dir = Path.GetDirectoryName(dbPath);
            // GetDirectoryName returns empty for a bare file name such as "metrics.db", and
            // creating an empty directory would throw; in that case the file goes in the working
            // directory.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}");
            conn.Open();

            using var pragma = conn.CreateCommand();
            // WAL lets readers work alongside a writer on the same file. busy_timeout=5000 makes a
            // locked database wait up to 5 seconds before failing, which matters because other
            // stores open the same metrics file.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();

            return conn;
        });

        services.AddSingleton<IAnalyticsQueryEngine, SqliteAnalyticsQueryEngine>();
        // The aggregation background service is added on every call, so calling this method twice
        // runs two aggregators against the same database.
        services.AddHostedService<SqliteAnalyticsAggregationService>();

        return services;
    }

    public static IServiceCollection AddLoftTrends(
        this IServiceCollection services,
        Action<Trends.TrendConfiguration>? configure = null)
    {
        // The configuration is built and read right here, at registration time. Changes made to
        // the registered instance after this method returns do not change which alert rules were
        // added.
        var config = new Trends.TrendConfiguration();
        configure?.Invoke(config);

        services.AddSingleton(config);
        // The holiday calendar captures CustomHolidays from the config as it stands when the
        // singleton is first resolved.
        services.AddSingleton<Trends.IHolidayCalendar>(_ => new Trends.HolidayCalendar(config.CustomHolidays));
        services.AddSingleton<Trends.IMovingAverageCalculator, Trends.MovingAverageCalculator>();
        services.AddSingleton<Trends.IChangePointDetector, Trends.ChangePointDetector>();
        services.AddScoped<Trends.ITrendDataProvider, Trends.TrendDataProvider>();
        services.AddScoped<Trends.ISeasonalityBaseline, Trends.SeasonalityBaseline>();
        services.AddScoped<Trends.IAlertEnrichmentService, Trends.AlertEnrichmentService>();

        // Each enabled flag adds one more ITrendAlertRule. With all three flags off, the
        // enumerable is empty and the evaluator gets no rules.
        if (config.EnableTrendAlerts)
        {
            // The threshold is copied from the config each time the scoped rule is created.
            services.AddScoped<Trends.ITrendAlertRule>(sp => new Trends.TrendAlertRule(
                sp.GetRequiredService<Trends.IMovingAverageCalculator>())
            {
                DeviationThresholdPercent = config.TrendDeviationThresholdPercent
            });
        }

        if (config.EnableBaselineAlerts)
        {
            services.AddScoped<Trends.ITrendAlertRule>(sp => new Trends.BaselineDeviationAlertRule(
                sp.GetRequiredService<Trends.ISeasonalityBaseline>())
            {
                SigmaThreshold = config.BaselineSigmaThreshold
            });
        }

        if (config.EnableChangePointAlerts)
        {
            services.AddScoped<Trends.ITrendAlertRule>(sp => new Trends.ChangePointAlertRule(
                sp.GetRequiredService<Trends.IChangePointDetector>())
            {
                CusumParameters = config.CusumParameters
            });
        }

        services.AddScoped<Trends.ITrendAlertEvaluator, Trends.TrendAlertEvaluator>();

        return services;
    }

    /// <summary>
    /// Add reporting services to the DI container.
    /// </summary>
    public static IServiceCollection AddLoftReporting(
        this IServiceCollection services,
        string? metricsDbPath = null,
        LoftDataConfiguration? config = null)
    {
        // Email delivery
        var sendGridApiKey = Environment.GetEnvironmentVariable("LOFT_SENDGRID_API_KEY");
        // The email sender address falls back to a fixed placeholder domain when LOFT_EMAIL_FROM
        // is unset.
        services.AddSingleton(new LoftEmailDeliveryOptions
        {
            FromAddress = Environment.GetEnvironmentVariable("LOFT_EMAIL_FROM") ?? "loft@mail.example"
        });

        // A blank or whitespace key counts as not configured. Consumers must then resolve
        // ILoftEmailSender optionally, or resolution fails.
        if (!string.IsNullOrWhiteSpace(sendGridApiKey))
        {
            services.AddHttpClient("loft-sendgrid");
            services.AddSingleton<ILoftEmailSender>(sp =>
            {
                var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("loft-sendgrid");
                // The API key is captured from the environment at registration time; changing the
                // variable later has no effect without a new registration.
                return new SendGridEmailSender(httpClient, sendGridApiKey);
            });
        }
        // When no API key is configured, ILoftEmailSender stays unregistered.

        // Report templates (registered by name)
        services.AddSingleton<IReportTemplate, InterfaceHealthTemplate>();
        services.AddSingleton<IReportTemplate, TradingPartnerScorecardTemplate>();
        services.AddSingleton<IReportTemplate, SlaComplianceTemplate>();

        // Report renderers (PDF, Excel, HTML)
        services.AddSingleton<IReportRenderer, PdfReportRenderer>();
        services.AddSingleton<IReportRenderer, ExcelReportRenderer>();
        // Renderers and templates are plain AddSingleton, so each call to this method appends
        // duplicates to the enumerables.
        services.AddSingleton<IReportRenderer, HtmlReportRenderer>();

        // Schedule store (durable) + in-memory scheduler (backed by store)
        var scheduleDbPath = config?.SqliteDbPath is not null
            ? Path.Combine(Path.GetDirectoryName(config.SqliteDbPath)!, "report_schedules.db")
            : (metricsDbPath is not null
                ? Path.Combine(Path.GetDirectoryName(metricsDbPath)!, "report_schedules.db")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".belrorex", "loft", "report_schedules.db"));

        var scheduleDir = Path.GetDirectoryName(scheduleDbPath);
        // Unlike the metrics connection, this directory is created eagerly, at registration time.
        if (!string.IsNullOrEmpty(scheduleDir))
        {
            Directory.CreateDirectory(scheduleDir);
        }

        services.AddSingleton<IReportScheduleStore>(sp =>
            new SqliteReportScheduleStore(
                $"Data Source={scheduleDbPath}",
                sp.GetRequiredService<ILogger<SqliteReportScheduleStore>>()));

        services.AddSingleton<IReportScheduler, InMemoryReportScheduler>();

        // Background scheduler that executes due report deliveries
        if (config != null)
        {
            services.AddHostedService<ReportSchedulerHostedService>();
        }

        return services;
    }

    public static IServiceCollection AddLoftCollectionContract(
        this IServiceCollection services,
        IReadOnlyDictionary<string, int>? cardinalityCeilings = null,
        CollectionCapacityInputs? capacityInputs = null)
    {
        services.TryAddSingleton<ISourceConfigurationLoader>(sp => new YamlSourceConfigurationLoader(
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<YamlSourceConfigurationLoader>>()));
        // The same TryAdd registrations appear in AddLoftNetworkIntelligence; whichever method
        // runs first provides the implementation.
        services.TryAddSingleton<Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver, ConfiguredInterfaceGroupResolver>();
        services.TryAddSingleton<ICanonicalIdentityResolver>(sp => new ConfiguredCanonicalIdentityResolver(
            sp.GetRequiredService<ISourceConfigurationLoader>(),
            sp.GetRequiredService<Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConfiguredCanonicalIdentityResolver>>()));
        // A null cardinalityCeilings means the budget's parameterless defaults are used; the
        // dictionary is captured by reference and read on first resolution.
        services.TryAddSingleton(_ => cardinalityCeilings is null ? new TagCardinalityBudget() : new TagCardinalityBudget(cardinalityCeilings));
        services.TryAddSingleton<ICanonicalTagValidator>(sp =>
            new CanonicalTagValidator(
                sp.GetRequiredService<TagCardinalityBudget>(),
                sp.GetService<Belrorex.Loft.Intelligence.Cloud.IPhiScanner>()));
        services.TryAddSingleton<ICollectionClock>(_ => new CollectionClock());
        services.TryAddSingleton(_ => new CollectionCapacityModel(capacityInputs));
        return services;
    }

    /// <summary>
    /// Registers the commissioning services: the artifact signer and acceptance evaluator, the dependency target
    /// guard, the commission store, the commissioned-assertion authorizer, the check scheduler, and the commission
    /// service. <paramref name="commissionStoreRoot"/> overrides the default store root (mainly for tests); leave it
    /// <c>null</c> for the default.
    /// </summary>
    public static IServiceCollection AddLoftCommissioning(
        this IServiceCollection services,
        string? commissionStoreRoot = null)
    {
        services.TryAddSingleton<CommissionedArtifactSigner>();
        services.TryAddSingleton<CommissionedArtifactAcceptanceEvaluator>();
        services.TryAddSingleton<IDependencyTargetGuard, DependencyTargetGuard>();
        // A null root lets the store pick its default location. TryAdd means the first call fixes
        // the root, so a later call with a different root is ignored.
        services.TryAddSingleton<ILoftCommissionStore>(_ => new FileLoftCommissionStore(commissionStoreRoot));
        services.TryAddSingleton<ICommissionedAssertionAuthorizer, CommissionedAssertionAuthorizer>();
        services.TryAddSingleton<ICommissionCheckScheduler, CommissionCheckScheduler>();
        services.TryAddSingleton<ILoftCommissionService, LoftCommissionService>();
        return services;
    }

    /// <summary>
    /// Registers the active commissioned metadata drift monitor and the alert-delivery adapter. Registrations a
    /// caller made before this call are preserved.
    /// </summary>
    public static IServiceCollection AddLoftCommissionDriftMonitoring(
        this IServiceCollection services,
        string? driftStateRoot = null,
        string? artifactContextRoot = null)
    {
        // Called without a store root, so the commission store uses its default unless
        // AddLoftCommissioning ran earlier with one.
        AddLoftCommissioning(services);

        // Redirects are turned off so the probe records the endpoint's own response, which
        // RedirectBehaviorDriftMonitor relies on. Gzip and deflate bodies are decompressed
        // transparently.
        services.AddHttpClient("loft-drift-metadata-probe")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                         System.Net.DecompressionMethods.Deflate
            });
        services.TryAddSingleton<IMetadataDriftStateStore>(_ => new FileMetadataDriftStateStore(driftStateRoot));
        services.TryAddSingleton<DriftAlertThrottle>();
        services.TryAddSingleton<DriftProbeRetryPolicy>();
        services.TryAddSingleton<IDriftPackageContextReader>(provider => new InstalledArtifactContextPackageReader(
            provider.GetRequiredService<ILogger<InstalledArtifactContextPackageReader>>(),
            artifactContextRoot));
        services.TryAddSingleton<IDriftCredentialInspector, BindingOnlyDriftCredentialInspector>();
        services.TryAddSingleton<IEndpointMetadataProbe, HttpEndpointMetadataProbe>();
        services.TryAddSingleton<IMetadataDriftEvaluator, MetadataDriftEvaluator>();
        services.TryAddSingleton<ILoftDriftService, LoftDriftService>();
        // The history sink is optional (GetService). The registry and escalation service must
        // already be registered, which the alerting setup in AddLoft provides.
        services.TryAddSingleton<IDriftAlertNotifier>(sp => new DriftAlertNotifier(
            sp.GetRequiredService<IAlertProviderRegistry>(),
            sp.GetRequiredService<IAlertEscalationService>(),
            sp.GetService<IAlertHistorySink>()));
        // Ten monitors, each added at most once per implementation type, so repeated calls stay
        // idempotent.
        services.TryAddEnumerable(new[]
        {
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, EndpointPublicationDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, CapabilityClaimsDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, PackageContextDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, SmartDiscoveryDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, OidcDiscoveryDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, IssuerAudienceScopeDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, JwksRotationDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, TransportPostureDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, RedirectBehaviorDriftMonitor>(),
            ServiceDescriptor.Singleton<IMetadataDriftMonitor, CredentialExpiryDriftMonitor>()
        });

        return services;
    }

    /// <summary>
    /// Active customer-environment dependency reachability. Adds the durable state root and the low-impact
    /// probes, evaluator, and service; drift monitoring and health monitors are composed in as well. Registrations
    /// a caller made before this call are preserved.
    /// </summary>
    public static IServiceCollection AddLoftDependencyReachability(
        this IServiceCollection services,
        string? reachabilityStateRoot = null)
    {
        // Pulls in drift monitoring and health monitors with their defaults; a caller wanting
        // custom budgets or roots must register them before this call, since TryAdd keeps earlier
        // registrations.
        AddLoftCommissionDriftMonitoring(services);
        AddLoftCommissionHealthMonitors(services);
        services.TryAddSingleton<IReachabilityStateStore>(_ => new FileReachabilityStateStore(reachabilityStateRoot));
        services.TryAddSingleton<ITcpConnectivity, TcpConnectivity>();
        services.TryAddSingleton<IDependencyCredentialReader, UnresolvedDependencyCredentialReader>();
        services.TryAddSingleton<IDatastoreSessionOpener, AdoDatastoreSessionOpener>();
        services.TryAddSingleton<DatastoreTargetBinding>();
        services.TryAddSingleton<IHostKeyStore>(_ => new FileHostKeyStore());
        // Unknown SSH host keys are rejected by default; a different trust policy has to be
        // registered first.
        services.TryAddSingleton<IHostKeyTrustPolicy, RejectUnknownHostKeyPolicy>();
        services.TryAddSingleton<ISftpAuthenticationCheck, ScopedSftpAuthenticationCheck>();
        services.TryAddEnumerable(new[]
        {
            ServiceDescriptor.Singleton<IDependencyReachabilityProbe, MllpListenerProbe>(),
            ServiceDescriptor.Singleton<IDependencyReachabilityProbe, SftpDependencyProbe>(),
            ServiceDescriptor.Singleton<IDependencyReachabilityProbe, EngineDatastoreProbe>(),
        });
        // The FHIR probe is transient, unlike the other probes. That fits its typed HTTP
        // transport, whose handler lifetime is managed by the HTTP client factory.
        services.TryAddEnumerable(ServiceDescriptor.Transient<IDependencyReachabilityProbe, FhirBaseDependencyProbe>());
        services.TryAddSingleton<IReachabilityEvaluator, ReachabilityEvaluator>();
        // Transient, so it can consume the transient FHIR probe without holding it for the whole
        // process.
        services.TryAddTransient<ILoftReachabilityService, LoftReachabilityService>();
        return services;
    }

    /// <summary>
    /// Registers the active health probes and preserves customer-supplied budget/state/resolver registrations.
    /// </summary>
    public static IServiceCollection AddLoftCommissionHealthMonitors(
        this IServiceCollection services,
        HealthBudgetPolicy? budgets = null)
    {
        // The gate instance is created eagerly, at registration time, and shared.
        services.TryAddSingleton(new ProbeSafetyGate());
        services.TryAddSingleton(_ => new HealthBudgetEvaluator(budgets));
        services.TryAddSingleton<IAssertionHealthStateStore, InMemoryAssertionHealthStateStore>();
        services.TryAddSingleton<IProbeCredentialResolver, UnresolvedProbeCredentialResolver>();
        services.TryAddSingleton<IBulkJobStatusSource, EmptyBulkJobStatusSource>();
        services.TryAddSingleton<IPriorAuthWorkflowSource, EmptyPriorAuthWorkflowSource>();
        // Not a TryAdd: AddHttpClient replaces nothing, so repeated calls register the typed
        // client again. Redirects and cookies are off so probes see raw responses and carry no
        // session state.
        services.AddHttpClient<IFhirProbeTransport, HttpFhirProbeTransport>()
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            });
        // Health probes are transient and deduplicated by implementation type.
        services.TryAddEnumerable(ServiceDescriptor.Transient<ICommissionHealthProbe, DataCoverageHealthProbe>());
        services.TryAddEnumerable(ServiceDescriptor.Transient<ICommissionHealthProbe, BulkJobHealthProbe>());
        services.TryAddEnumerable(ServiceDescriptor.Transient<ICommissionHealthProbe, PriorAuthWorkflowHealthProbe>());
        services.TryAddTransient<CommissionHealthRunner>();
        return services;
    }

    /// <summary>
    /// Add compliance reporting services.
    /// </summary>
    public static IServiceCollection AddLoftCompliance(
        this IServiceCollection services,
        ComplianceConfiguration? config = null)
    {
        var effectiveConfig = config ?? new ComplianceConfiguration();
        // Adds the effective config even when it is the default, so the scheduler and reports can
        // always resolve it.
        services.AddSingleton(effectiveConfig);
        services.AddSingleton<IComplianceDataExtractor, ComplianceDataExtractor>();
        services.AddSingleton<IReadmissionRateReport, ReadmissionRateReport>();
        services.AddSingleton<IEdThroughputReport, EdThroughputReport>();
        services.AddSingleton<ILabTurnaroundReport, LabTurnaroundReport>();
        services.AddSingleton<IComplianceReportEngine, ComplianceReportEngine>();

        // The compliance scheduler runs only when a cron expression is set; the default
        // configuration (also what AddLoftIntelligence passes) carries the weekly Monday 06:00 run.
        if (!string.IsNullOrEmpty(effectiveConfig.CronExpression))
        {
            services.AddHostedService<ComplianceScheduler>();
        }

        return services;
    }

    /// <summary>
    /// Register the compliance report service implementation.
    /// Registered separately so the API layer can resolve IComplianceReportService
    /// without coupling to the full LOFT service collection.
    /// </summary>
    public static IServiceCollection AddLoftComplianceFacade(this IServiceCollection services)
    {
        services.AddScoped<IComplianceReportService>(sp =>
        {
            // Engine and extractor are singletons, so the scoped facade wraps shared instances.
            var engine = sp.GetRequiredService<IComplianceReportEngine>();
            var extractor = sp.GetRequiredService<IComplianceDataExtractor>();
            // Reports read the period's raw messages through the Loft repository (when one is
            // registered) and are kept under the configuration's OutputDirectory.
            return new ComplianceReportService(engine, extractor, sp.GetServices<IReportRenderer>(),
                sp.GetService<ILoftRepository>(), sp.GetService<ComplianceConfiguration>() ?? new ComplianceConfiguration());
        });

        return services;
    }

    // ═══════════════════════════════════════════════════════════════
    // Placeholder implementations for services that depend on external resources
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Stub <see cref="IComplianceReportService"/> returning graceful empty/failure responses.
    /// </summary>
    private sealed class StubComplianceReportService : IComplianceReportService
    {
        /// <summary>
        /// StubComplianceReportService is not registered anywhere in this file. Lists come back
        /// empty, and the other operations fail with a message instead of throwing.
        /// </summary>
        public Task<IReadOnlyList<ComplianceReportSummaryDto>> ListReportsAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<ComplianceReportSummaryDto>>([]);

        public Task<Belrorex.Core.Result<string>> GenerateReportAsync(ComplianceReportRequest request, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<string>.Failure("Compliance service not configured"));

        public Task<Belrorex.Core.Result<ComplianceReportDownload>> GetReportAsync(string reportId, string format, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<ComplianceReportDownload>.Failure("Compliance service not configured"));

        public Task<Belrorex.Core.Result<ComplianceReportDownload>> GetLatestReportAsync(string format, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<ComplianceReportDownload>.Failure("Compliance service not configured"));
    }

    /// <summary>
    /// Stub <see cref="IHealingRuleService"/> returning graceful empty/failure responses.
    /// </summary>
    private sealed class StubHealingRuleService : IHealingRuleService
    {
        /// <summary>
        /// Same pattern for healing: reads return empty lists or null, and mutations return
        /// Failure.
        /// </summary>
        public Task<IReadOnlyList<HealingRuleDto>> GetRulesAsync(HealingRuleQuery query, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<HealingRuleDto>>([]);

        public Task<HealingRuleDto?> GetRuleAsync(string ruleId, CancellationToken ct = default)
            => Task.FromResult<HealingRuleDto?>(null);

        public Task<Belrorex.Core.Result<HealingRuleDto>> ApproveRuleAsync(string ruleId, string approvedBy, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<HealingRuleDto>.Failure("Healing service not configured"));

        public Task<Belrorex.Core.Result<HealingRuleDto>> RejectRuleAsync(string ruleId, string rejectedBy, string reason, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<HealingRuleDto>.Failure("Healing service not configured"));

        public Task<IReadOnlyList<ReviewQueueEntryDto>> GetReviewQueueAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<ReviewQueueEntryDto>>([]);

        public Task<IReadOnlyList<HealingAuditRecordDto>> GetAuditTrailAsync(HealingAuditQuery query, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<HealingAuditRecordDto>>([]);

        public Task<IReadOnlyList<CircuitBreakerStatusDto>> GetCircuitBreakersAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<CircuitBreakerStatusDto>>([]);

        public Task<Belrorex.Core.Result<CircuitBreakerStatusDto>> ResetCircuitBreakerAsync(string interfaceId, CancellationToken ct = default)
            => Task.FromResult(Belrorex.Core.Result<CircuitBreakerStatusDto>.Failure("Healing service not configured"));
    }

    /// <summary>
    /// Null-object <see cref="ILoftAiProvider"/> returning failure for all AI analysis calls.
    /// </summary>
    private sealed class NullLoftAiProvider : ILoftAiProvider
    {
        /// <summary>
        /// Used as the fallback AI provider. IsAvailableAsync returns false, so callers can check
        /// before analysing.
        /// </summary>
        public Task<Belrorex.Core.Result<AnalysisResult>> AnalyzeForTriageAsync(string prompt, string context, CancellationToken cancellationToken = default)
            => Task.FromResult(Belrorex.Core.Result<AnalysisResult>.Failure("AI provider not configured"));

        public async IAsyncEnumerable<AiStreamChunk> AnalyzeForTriageStreamAsync(string prompt, string context, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The await keeps the method an async iterator; each stream yields exactly one failure
            // chunk and ends.
            await Task.CompletedTask;
            yield return AiStreamChunk.Failure("AI provider not configured");
        }

        public Task<Belrorex.Core.Result<AnalysisResult>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(Belrorex.Core.Result<AnalysisResult>.Failure("AI provider not configured"));

        public async IAsyncEnumerable<AiStreamChunk> AnalyzeStreamAsync(AnalysisRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.CompletedTask;
            yield return AiStreamChunk.Failure("AI provider not configured");
        }

        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(false);

        public AI.TokenUsageRecord? LastUsage => null;
    }

    /// <summary>
    /// File-watcher overload. Registration order matters: the investigation layer before the
    /// metrics store, and the acceptance and provenance helpers supply the singletons that the
    /// store factory resolves later.
    /// </summary>
    public static IServiceCollection AddLoft(
        this IServiceCollection services,
        string? metricsDbPath = null)
    {
        // Register services
        services.AddScoped<ILoftWatcher, LoftFileWatcher>();
        services.AddScoped<ILoftProcessor, LoftMessageProcessor>();

        // Determine database path
        var dbPath = metricsDbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "metrics.db");

        // Ensure directory exists
        var dir = Path.GetDirectoryName(dbPath);
        // The directory is created at registration time, so the lazily opened stores below can
        // create their files.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Alert-investigation case layer — registered before the metrics store
        // because the store's constructor takes IAlertCaseService.
        AddAlertInvestigation(services, dbPath);

        // Register metrics as Singleton so expensive initialization
        // happens once at startup rather than on every scoped request.
        services.AddSingleton<ILoftMetricsStore>(sp =>
            new SqliteLoftMetricsStore(
                $"Data Source={dbPath}",
                sp.GetRequiredService<IAlertCaseService>(),
                sp.GetRequiredService<AcceptanceReasonCodes>(),
                sp.GetRequiredService<AcceptanceRules>(),
                sp.GetRequiredService<ChangeProvenanceRules>(),
                sp.GetRequiredService<VersionTokenPolicy>()));

        // Cost configuration is read from the metrics database directory; "." covers a bare file
        // name.
        var costConfigDir = Path.GetDirectoryName(dbPath);
        if (string.IsNullOrEmpty(costConfigDir))
        {
            costConfigDir = ".";
        }

        services.AddSingleton<ICatchCategorizer, CatchCategorizer>();
        services.AddSingleton<ICatchCostModel>(_ =>
        {
            // Any failure to load the cost config, such as a missing or malformed file, falls back
            // silently to the default matrix.
            try
            {
                return LoftCostConfig.LoadModel(costConfigDir);
            }
            catch
            {
                return new CatchCostModel(CatchCostMatrix.Default);
            }
        });
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, CatchEvaluationStage>());
        // The sequence stage is a singleton, so any per-message state it keeps is shared across
        // scopes.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoftProcessingStage, MessageSequenceStage>());

        AddLoftMllpClient(services);

        // Patient identity resolution and its processing stage.
        services.TryAddSingleton<IIdentityResolver, PixIdentityResolver>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoftProcessingStage, IdentityResolutionStage>());

        // Alert workflow.
        LoftAlertingServiceCollectionExtensions.AddLoftAlerting(services);

        // Anomaly detection registered as Singleton.
        services.AddSingleton<AnomalyRules>();
        // Plain AddSingleton for anomaly rules and the detector; calling AddLoft twice duplicates
        // them.
        services.AddSingleton<IAnomalyDetector>(sp =>
            new AnomalyDetector(sp.GetRequiredService<AnomalyRules>()));

        // Flow absence detection — cadence baselines learned from recorded message outcomes.
        AddLoftFlow(services);

        // Acceptance signal family — baselines and acceptance findings.
        AddLoftAcceptance(services);

        // Change provenance markers and recorder.
        AddLoftProvenance(services);

        // Report generation
        services.AddScoped<ILoftReportGenerator, LoftReportGenerator>();

        // AI services
        services.AddScoped<IPatternAnalyzer, PatternAnalyzer>();
        services.AddScoped<ITransformationSuggester, TransformationSuggester>();
        services.AddScoped<IUpgradeDetector, UpgradeDetector>();
        // The scoped real provider is registered before AddLoftIntelligence, so its TryAddScoped
        // of the null provider is skipped on this path.
        services.AddScoped<ILoftAiProvider, LoftAiProvider>();
        services.AddScoped<ILoftAiTriageService, LoftAiTriageService>();
        services.AddScoped<IMessageFixService, Belrorex.Loft.AI.MessageFixService>();

        // Trading partners (distinct from Core's per-CDC-channel config)
        AddLoftTradingPartners(services, dbPath);

        // Alert rule management (in-memory)
        services.AddSingleton<IAlertRuleService, InMemoryAlertRuleService>();
        services.AddSingleton<ISilenceWindowService, InMemorySilenceWindowService>();

        // Analytics, reporting, and intelligence services
        AddLoftAnalytics(services, dbPath);
        // Receives the raw metricsDbPath, which may be null, so a null argument puts schedules
        // under the default ~/.belrorex/loft directory. This matches dbPath's default directory.
        AddLoftReporting(services, metricsDbPath, null);
        AddLoftIntelligence(services);
        // The intelligence database path is left null, so the read model uses the default
        // intelligence.db, matching AddLoftIntelligence's default.
        AddLoftNetworkIntelligence(services, dbPath, null);

        // Agent-integration contribution: expose the intelligence surface to the agent.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILumenCapabilityContributor, LoftLumenCapabilityContributor>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILumenPlaybookContributor, LoftPlaybookContributor>());

        // Cross-System Correlation + Thread Instance Identification.
        services.AddCorrelation();

        // Interface generalization — stage correlation, interface contracts, native-ack observation
        // and correlation key extraction.
        AddLoftGeneralization(services);

        // Deployment profile + surface policy.
        AddLoftDeploymentProfile(services);

        return services;
    }

    // =========================================================================
    // AddLoft - configuration-driven overload
    // =========================================================================

    /// <summary>
    /// Add Pigeon Loft services with full configuration control including PostgreSQL storage.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="config">Loft data configuration.</param>
    public static IServiceCollection AddLoft(
        this IServiceCollection services,
        LoftDataConfiguration config)
    {
        // Register services
        services.AddScoped<ILoftWatcher, LoftFileWatcher>();
        services.AddScoped<ILoftProcessor, LoftMessageProcessor>();
        services.AddSingleton<AnomalyRules>();
        services.AddSingleton<IAnomalyDetector>(sp =>
            new AnomalyDetector(sp.GetRequiredService<AnomalyRules>()));
        services.AddScoped<ILoftReportGenerator, LoftReportGenerator>();

        // Alerting
        services.AddSingleton<IAlertProviderRegistry>(sp =>
        {
            var registry = new AlertProviderRegistry();
            // Alerts go to standard error through the console provider only; this overload
            // registers its own registry instead of calling AddLoftAlerting.
            registry.Register(new ConsoleAlertProvider(Console.Error));
            return registry;
        });
        // The alert history (the case service, registered below) and the escalation service that
        // the processing stages and drift monitoring take from the alerting setup.
        services.TryAddSingleton<IAlertHistorySink>(sp => sp.GetRequiredService<IAlertCaseService>());
        services.TryAddSingleton<IAlertEscalationService>(_ => new AlertEscalationService());

        // Determine database path
        var dbPath = config.SqliteDbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "metrics.db");

        // Ensure directory exists
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Alert-investigation case layer — registered before the metrics store
        // because the store's constructor takes IAlertCaseService.
        AddAlertInvestigation(services, dbPath);

        // Register metrics store.
        services.AddSingleton<ILoftMetricsStore>(sp =>
            new SqliteLoftMetricsStore(
                $"Data Source={dbPath}",
                sp.GetRequiredService<IAlertCaseService>(),
                sp.GetRequiredService<AcceptanceReasonCodes>(),
                sp.GetRequiredService<AcceptanceRules>(),
                sp.GetRequiredService<ChangeProvenanceRules>(),
                sp.GetRequiredService<VersionTokenPolicy>()));

        // The config instance is registered so that the reporting scheduler and the repository
        // factory share it.
        services.AddSingleton(config);

        // Flow absence detection, the acceptance signal family and change provenance.
        AddLoftFlow(services);
        AddLoftAcceptance(services);
        AddLoftProvenance(services);

        // Register Repository
        if (!string.IsNullOrEmpty(config.PostgresConnectionString))
        {
            // Builds a data source from the connection string. Postgres-only consumers, including
            // AddLoftEnterprise's detection, look for this registration.
            services.AddSingleton(_ => new Npgsql.NpgsqlDataSourceBuilder(config.PostgresConnectionString).Build());
            services.AddSingleton<ILoftRepository, PostgresLoftRepository>();
            // Schema first (when RunMigrationsOnStartup is set): hosted services start in order.
            services.AddHostedService<LoftMigrationHostedService>();
            services.AddHostedService<MetricsAggregationService>();
        }
        else
        {
            // Fall back to SQLite for Repository when no Postgres connection string. The
            // repository keeps its own file (loft.db) beside SqliteDbPath: the metrics store in
            // SqliteDbPath has a loft_alerts table of another shape.
            var sqlitePath = config.SqliteDbPath is not null
                ? Path.Combine(Path.GetDirectoryName(config.SqliteDbPath) ?? "", "loft.db")
                : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".belrorex", "loft.db");

            services.AddSingleton<ILoftRepository>(sp =>
                new SqliteLoftRepository(sqlitePath, sp.GetRequiredService<ILogger<SqliteLoftRepository>>()));
        }

        // Register factory (selects Postgres or SQLite based on config)
        services.AddSingleton<ILoftRepositoryFactory>(sp =>
        {
            var metricsStore = sp.GetRequiredService<ILoftMetricsStore>();
            // GetService returns whichever ILoftRepository is registered, which is SQLite in the
            // fallback branch despite the variable name.
            var postgresStore = sp.GetService<ILoftRepository>();
            return new LoftRepositoryFactory(config, metricsStore, postgresStore);
        });

        // Register the persistence stage
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, MessagePersistenceStage>());

        // AI services
        services.AddScoped<IPatternAnalyzer, PatternAnalyzer>();
        services.AddScoped<ITransformationSuggester, TransformationSuggester>();
        services.AddScoped<IUpgradeDetector, UpgradeDetector>();
        services.AddScoped<ILoftAiProvider, LoftAiProvider>();
        services.AddScoped<ILoftAiTriageService, LoftAiTriageService>();
        services.AddScoped<IMessageFixService, Belrorex.Loft.AI.MessageFixService>();

        // Analytics, reporting, and intelligence services
        if (!string.IsNullOrEmpty(config.PostgresConnectionString))
        {
            // PostgreSQL with TimescaleDB — use enhanced analytics query engine
            services.AddSingleton<ITimescaleDetector, TimescaleDetector>();
            services.AddSingleton<IAnalyticsQueryEngine, PostgresAnalyticsQueryEngine>();
        }
        else
        {
            // SQLite — basic analytics engine with periodic in-memory aggregation
            AddLoftAnalytics(services, dbPath);
        }

        // Passing config turns on the report scheduler hosted service; schedules are stored beside
        // config.SqliteDbPath or under the default directory.
        AddLoftReporting(services, null, config);

        // Trading partners (distinct from Core's per-CDC-channel config)
        AddLoftTradingPartners(services, dbPath);

        // Alert rule management (in-memory)
        services.AddSingleton<IAlertRuleService, InMemoryAlertRuleService>();
        services.AddSingleton<ISilenceWindowService, InMemorySilenceWindowService>();

        // Stage correlation — when Postgres is configured, upgrade from in-memory to persistent
        if (!string.IsNullOrEmpty(config.PostgresConnectionString))
        {
            // Registered before AddLoftGeneralization, so its TryAdd for the in-memory correlator
            // is skipped and the Postgres correlator is used.
            services.AddSingleton<IStageCorrelator>(sp =>
                new PostgresStageCorrelator(
                    sp.GetRequiredService<Npgsql.NpgsqlDataSource>(),
                    sp.GetRequiredService<ILogger<PostgresStageCorrelator>>()));
        }

        // Cross-System Correlation + Thread Instance Identification.
        services.AddCorrelation();

        // Interface generalization — stage correlation, interface contracts, native-ack observation
        // and correlation key extraction.
        AddLoftGeneralization(services);
        // Unlike the other overload, this one does not call AddLoftIntelligence, so optional
        // intelligence dependencies stay unresolved unless the caller adds them.
        AddLoftNetworkIntelligence(services, dbPath, null);

        // Agent-integration contribution.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILumenCapabilityContributor, LoftLumenCapabilityContributor>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILumenPlaybookContributor, LoftPlaybookContributor>());

        return services;
    }

    /// <summary>
    /// The case and saved-view repositories share the metrics database file. The case service must
    /// be registered before the metrics store, which needs it.
    /// </summary>
    private static void AddAlertInvestigation(IServiceCollection services, string dbPath)
    {
        services.AddSingleton<IAlertRolePolicy, DefaultAlertRolePolicy>();
        services.AddSingleton<IAlertCaseRepository>(sp =>
            new SqliteAlertCaseRepository(
                $"Data Source={dbPath}",
                sp.GetRequiredService<ILogger<SqliteAlertCaseRepository>>()));
        services.AddSingleton<IAlertSavedViewRepository>(sp =>
            new SqliteAlertSavedViewRepository(
                $"Data Source={dbPath}",
                sp.GetRequiredService<ILogger<SqliteAlertSavedViewRepository>>()));
        services.AddSingleton<IAlertWorkspaceMemberDirectory, LocalAlertWorkspaceMemberDirectory>();
        services.AddSingleton<IAlertCaseService, AlertCaseService>();
        services.AddSingleton<IAlertSavedViewService, AlertSavedViewService>();
    }

    public static IServiceCollection AddLoftDeploymentProfile(
        this IServiceCollection services,
        string? profilePath = null)
    {
        services.TryAddSingleton<IObservabilityProfileStore>(sp =>
            new FileObservabilityProfileStore(profilePath, null, sp.GetService<ILogger<FileObservabilityProfileStore>>()));
        services.TryAddSingleton<IObservabilitySurfacePolicy, ObservabilitySurfacePolicy>();
        return services;
    }

    public static IServiceCollection AddLoftEngineFloor(
        this IServiceCollection services,
        EngineFloorThresholds? thresholds = null,
        IEnumerable<string>? declaredPathLabels = null)
    {
        var limits = thresholds ?? EngineFloorThresholds.Default;
        // The declared labels are copied into a list at registration, so later changes to the
        // caller's sequence are not seen.
        var paths = declaredPathLabels is null ? new List<string>() : declaredPathLabels.ToList();
        services.TryAddSingleton(limits);
        services.TryAddSingleton(_ => new EngineFloorScope(paths));
        services.TryAddSingleton<IAbsenceCauseResolver>(_ => new AbsenceCauseResolver(limits));
        return services;
    }

    /// <summary>
    /// Adds enterprise multi-tenant features.
    /// Requires an NpgsqlDataSource registration (call AddLoft with PostgreSQL config first).
    /// If no PostgreSQL data source is registered, enterprise features are skipped.
    /// </summary>
    public static IServiceCollection AddLoftEnterprise(this IServiceCollection services)
    {
        // Only registrations present at call time are seen, so this must run after AddLoft with a
        // Postgres configuration; a later registration does not enable the enterprise features.
        var hasPostgres = services.Any(d => d.ServiceType == typeof(Npgsql.NpgsqlDataSource));

        if (!hasPostgres)
        {
            // No PostgreSQL — register no-op enterprise repository
            services.TryAddScoped<IEnterpriseRepository, NoOpEnterpriseRepository>();
            return services;
        }

        services.AddHostedService<PostgresEnterpriseSchemaInitializer>();
        services.AddScoped<IEnterpriseRepository, PostgresEnterpriseRepository>();
        services.AddScoped<IRbacService, RbacService>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<ISlaService, SlaService>();

        return services;
    }

    /// <summary>
    /// Registers the flow absence detection: the <see cref="IFlowMetricsStore"/> view of the registered
    /// metrics store, the absence rules, the seasonal baseline, the <see cref="IFlowAbsenceDetector"/>, the
    /// <see cref="IFlowAbsenceSweep"/>, and the stage that keeps baselines learned from recorded outcomes.
    /// </summary>
    private static void AddLoftFlow(IServiceCollection services)
    {
        services.TryAddSingleton<FlowAbsenceRules>();
        // The Trends HolidayCalendar, without custom holidays; a calendar registered before this
        // one is kept.
        services.TryAddSingleton<IHolidayCalendar>(_ => new HolidayCalendar());
        services.TryAddSingleton<IMessageClassResolver, MessageClassResolver>();
        // The cast requires the registered metrics store to also implement IFlowMetricsStore;
        // otherwise resolution throws InvalidCastException.
        services.TryAddSingleton<IFlowMetricsStore>(sp => (IFlowMetricsStore)sp.GetRequiredService<ILoftMetricsStore>());
        services.TryAddSingleton<ISeasonalFlowBaseline>(sp =>
            new SeasonalFlowBaseline(sp.GetRequiredService<IHolidayCalendar>(), sp.GetRequiredService<FlowAbsenceRules>()));
        services.TryAddSingleton<IFlowAbsenceDetector>(sp =>
            new FlowAbsenceDetector(sp.GetRequiredService<FlowAbsenceRules>(), sp.GetRequiredService<IHolidayCalendar>()));
        services.TryAddSingleton<IFlowAbsenceSweep, FlowAbsenceSweep>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoftProcessingStage, FlowRecordingStage>());
    }

    /// <summary>
    /// Registers interface generalization: the in-memory stage correlator, the contract store under
    /// <paramref name="contractStoreRoot"/> (or under ~/.belrorex/loft/contracts), the interface contract service,
    /// the contract drift classifier and window, native-ack observation, and correlation key extraction.
    /// </summary>
    public static IServiceCollection AddLoftGeneralization(
        this IServiceCollection services,
        string? contractStoreRoot = null,
        TimeSpan? driftWindow = null)
    {
        // The in-memory stage correlator; an earlier IStageCorrelator registration wins (TryAdd).
        services.TryAddSingleton<IStageCorrelator, InMemoryStageCorrelator>();

        var root = contractStoreRoot
                   ?? Path.Combine(
                       Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                       ".belrorex", "loft", "contracts");

        services.TryAddSingleton<IContractStore>(_ => new YamlContractStore(root));
        services.TryAddSingleton<IInterfaceContractService, InterfaceContractService>();
        services.TryAddSingleton<IDriftClassifier, DriftClassifier>();
        // The drift window defaults to 10 minutes when none is given.
        services.TryAddSingleton(_ => new DriftWindow(driftWindow ?? TimeSpan.FromMinutes(10)));

        // MLLP-native accept/reject/error observation.
        services.AddSingleton<Ack.IAckDetector, Ack.Hl7AckDetector>();
        services.TryAddSingleton<Processing.IAckRecognizer, Processing.AckRecognizer>();

        // Correlation keys: MSH-10 is the primary key; the "parent" key comes from message metadata.
        services.TryAddSingleton(_ => new Correlation.CorrelationKeySpec
        {
            Primary = Correlation.CorrelationKeyLocator.Hl7Path("MSH.10"),
            Additional = new Dictionary<string, Correlation.CorrelationKeyLocator>
            {
                ["parent"] = Correlation.CorrelationKeyLocator.MetadataKey("RELATED_INI_ID"),
            },
        });

        services.AddTransient<Ack.AckObserver>();

        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, AckObservationStage>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, CorrelationKeyExtractionStage>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, StageCorrelationStage>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, InterfaceContractObservationStage>());

        // Persist the extracted correlation keys. Registered only when a correlation repository
        // is already registered.
        if (services.Any(d => d.ServiceType == typeof(Correlation.ICorrelationRepository)))
        {
            services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, CorrelationKeyStorageStage>());
        }

        return services;
    }

    /// <summary>
    /// Registers self-healing services backed by SQLite.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="connectionString">Connection string for the healing database.</param>
    public static IServiceCollection AddLoftHealing(
        this IServiceCollection services,
        string? connectionString = null)
    {
        services.AddSingleton<IHealingRuleRepository>(sp =>
        {
            // Defaults to intelligence.db under ~/.belrorex/loft. The repository is initialized
            // synchronously, blocking on first resolution, so schema setup happens before any use.
            var logger = sp.GetRequiredService<ILogger<HealingRuleRepository>>();
            var repo = new HealingRuleRepository(
                connectionString ?? $"Data Source={Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "intelligence.db")}",
                logger);
            // GetAwaiter().GetResult() blocks the resolving thread until initialization finishes,
            // and any exception surfaces at resolution.
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });

        services.AddSingleton<IHealingRuleEngine>(sp =>
            new HealingRuleEngine(
                sp.GetRequiredService<ILogger<HealingRuleEngine>>()));

        services.AddSingleton<IHealingRuleLifecycle>(sp =>
        {
            var repository = sp.GetRequiredService<IHealingRuleRepository>();
            var logger = sp.GetRequiredService<ILogger<HealingRuleLifecycle>>();
            return new HealingRuleLifecycle(repository, logger);
        });

        services.AddScoped<IHealingRuleApplicator>(sp =>
        {
            var repository = sp.GetRequiredService<IHealingRuleRepository>();
            var logger = sp.GetRequiredService<ILogger<HealingRuleApplicator>>();
            // The validation service is optional; the applicator receives null when none is
            // registered.
            var validationService = sp.GetService<IMessageValidationService>();
            return new HealingRuleApplicator(repository, logger, validationService);
        });

        return services;
    }

    /// <summary>
    /// Registers healing facade services (review, audit, circuit breaker).
    /// </summary>
    public static IServiceCollection AddLoftHealingFacade(
        this IServiceCollection services,
        string? connectionString = null)
    {
        var connStr = connectionString ?? $"Data Source={Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "intelligence.db")}";

        services.AddSingleton<IHealingReviewRepository>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<HealingReviewRepository>>();
            var repo = new HealingReviewRepository(connStr, logger);
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });

        services.AddSingleton<IHealingAuditService>(sp =>
            new HealingAuditService(
                sp.GetRequiredService<IHealingReviewRepository>()));

        // Needs IAlertProviderRegistry, which is registered by the alerting setup in either
        // AddLoft overload.
        services.AddSingleton<ICircuitBreaker>(sp =>
            new CircuitBreaker(
                sp.GetRequiredService<IAlertProviderRegistry>(),
                sp.GetRequiredService<IHealingAuditService>(),
                sp.GetRequiredService<IHealingReviewRepository>()));

        services.AddSingleton<IMessageBuffer>(sp =>
            new MessageBuffer(
                sp.GetRequiredService<IHealingReviewRepository>(),
                sp.GetRequiredService<IAlertProviderRegistry>(),
                sp.GetRequiredService<IHealingAuditService>()));

        services.AddSingleton<IReviewQueue>(sp =>
            new ReviewQueue(
                sp.GetRequiredService<IHealingReviewRepository>()));

        services.AddScoped<IReviewService>(sp =>
            new ReviewService(
                sp.GetRequiredService<IHealingReviewRepository>(),
                sp.GetRequiredService<IReviewQueue>(),
                sp.GetRequiredService<IMessageBuffer>(),
                sp.GetRequiredService<IHealingAuditService>()));

        services.AddScoped<IHealingRuleService>(sp =>
            new HealingRuleService(
                sp.GetRequiredService<IHealingReviewRepository>(),
                sp.GetRequiredService<IReviewService>(),
                sp.GetRequiredService<IReviewQueue>(),
                sp.GetRequiredService<ICircuitBreaker>(),
                sp.GetRequiredService<IHealingAuditService>()));

        return services;
    }

    /// <summary>
    /// Registers always-on intelligence pipeline services (baselines, fingerprints, remediation).
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="dbPath">Optional database path. Defaults to ~/.belrorex/loft/intelligence.db.</param>
    public static IServiceCollection AddLoftIntelligence(
        this IServiceCollection services,
        string? dbPath = null)
    {
        // The intelligence database defaults to ~/.belrorex/loft/intelligence.db and its directory
        // is created eagerly. All stores below share this one file.
        var resolvedPath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "intelligence.db");

        var dir = Path.GetDirectoryName(resolvedPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var connectionString = $"Data Source={resolvedPath}";

        // Intelligence configuration store (singleton)
        services.AddSingleton(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<IntelligenceConfigurationStore>>();
            var store = new IntelligenceConfigurationStore(connectionString, logger);
            // Initialized synchronously on first resolution, like the other SQLite stores here.
            store.InitializeAsync().GetAwaiter().GetResult();
            return store;
        });

        // Baseline computation + repository + service (singletons)
        services.AddSingleton<BaselineComputationEngine>();

        services.AddSingleton<IBaselineRepository>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<BaselineSqliteRepository>>();
            var repo = new BaselineSqliteRepository(connectionString, logger);
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });

        services.AddSingleton<IBaselineService>(sp =>
            new BaselineService(
                sp.GetRequiredService<IBaselineRepository>(),
                sp.GetRequiredService<BaselineComputationEngine>(),
                sp.GetRequiredService<ILogger<BaselineService>>()));

        // Field shape lanes, path criticality, and the per-element shape baseline
        services.AddSingleton<FieldShapeLanes>();
        services.AddSingleton<ClinicalPathCriticality>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.CodeSystemRecognizer>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.ShapeValueNormalizer>();
        services.AddSingleton<IDeviationClassifier, DeviationClassifier>();
        services.AddSingleton<IFieldShapeRepository>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<FieldShapeSqliteRepository>>();
            var repo = new FieldShapeSqliteRepository(connectionString, logger);
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.XmlShapeWalker>();
        // Five shape extractors, one per message format, appended with AddSingleton; a repeat call
        // duplicates them.
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractor,
            Belrorex.Loft.Intelligence.Shape.Hl7v2ShapeExtractor>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractor,
            Belrorex.Loft.Intelligence.Shape.FhirShapeExtractor>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractor,
            Belrorex.Loft.Intelligence.Shape.NcpdpShapeExtractor>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractor,
            Belrorex.Loft.Intelligence.Shape.X12ShapeExtractor>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractor,
            Belrorex.Loft.Intelligence.Shape.CcdaShapeExtractor>();
        services.AddSingleton<Belrorex.Loft.Intelligence.Shape.IMessageShapeExtractorRegistry,
            Belrorex.Loft.Intelligence.Shape.MessageShapeExtractorRegistry>();
        // TryAdd because AddLoftFlow also registers the class resolver.
        services.TryAddSingleton<IMessageClassResolver, MessageClassResolver>();
        services.AddSingleton<IFieldDriftService, FieldDriftService>();

        services.AddSingleton<IFingerprintRepository>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<FingerprintSqliteRepository>>();
            var repo = new FingerprintSqliteRepository(connectionString, logger);
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });

        services.AddSingleton<IFingerprintService>(sp =>
        {
            var repository = sp.GetRequiredService<IFingerprintRepository>();
            var logger = sp.GetRequiredService<ILogger<FingerprintService>>();
            return new FingerprintService(repository, logger);
        });

        // Channel recognition: the store over the intelligence database, the notifier and the service.
        services.AddSingleton<Belrorex.Loft.Intelligence.Recognition.IChannelRecognitionStore>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<Belrorex.Loft.Intelligence.Recognition.SqliteChannelRecognitionStore>>();
            var store = new Belrorex.Loft.Intelligence.Recognition.SqliteChannelRecognitionStore(connectionString, logger);
            store.InitializeAsync().GetAwaiter().GetResult();
            return store;
        });
        services.TryAddSingleton<Belrorex.Loft.Intelligence.Recognition.IChannelRecognitionNotifier, Belrorex.Loft.Intelligence.Recognition.NoOpChannelRecognitionNotifier>();
        services.AddScoped<Belrorex.Loft.Intelligence.Recognition.IChannelRecognitionService, Belrorex.Loft.Intelligence.Recognition.ChannelRecognitionService>();

        // Native ack recognition used by the processing stages.
        services.TryAddSingleton<Belrorex.Loft.Processing.IAckRecognizer, Belrorex.Loft.Processing.AckRecognizer>();

        // Plain AddScoped adds these stages again on every call, unlike the TryAddEnumerable
        // stages elsewhere.
        services.AddScoped<ILoftProcessingStage, Processing.IntelligencePipelineStage>();
        services.AddScoped<ILoftProcessingStage, Processing.Stages.ChannelRecognitionStage>();

        services.AddSingleton<IRemediationRepository>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<RemediationSqliteRepository>>();
            var repo = new RemediationSqliteRepository(connectionString, logger);
            repo.InitializeAsync().GetAwaiter().GetResult();
            return repo;
        });

        services.AddSingleton<IRemediationRateLimiter, RemediationRateLimiter>();
        // The null provider is used only when no ILoftAiProvider is registered yet.
        services.TryAddScoped<ILoftAiProvider, NullLoftAiProvider>();
        services.AddScoped<IRemediationService>(sp =>
        {
            var aiProvider = sp.GetRequiredService<ILoftAiProvider>();
            var limiter = sp.GetRequiredService<IRemediationRateLimiter>();
            var repository = sp.GetRequiredService<IRemediationRepository>();
            var logger = sp.GetRequiredService<ILogger<RemediationService>>();
            return new RemediationService(aiProvider, limiter, repository, logger);
        });

        // Background hosted services
        services.AddHostedService<BaselineRefreshService>();
        services.AddHostedService<FingerprintCleanupService>();

        // Healing rules, review, audit, circuit-breaker services backed by SQLite.
        AddLoftHealing(services, connectionString);
        AddLoftHealingFacade(services, connectionString);

        // Compliance reporting.
        AddLoftCompliance(services);
        AddLoftComplianceFacade(services);

        // Intelligence admin/governance/quality services.
        AddLoftIntelligenceAdmin(services);

        return services;
    }

    /// <summary>
    /// Register intelligence admin services (configuration, governance, data quality).
    /// Called separately so IntelligenceController can resolve its dependencies.
    /// </summary>
    public static IServiceCollection AddLoftIntelligenceAdmin(this IServiceCollection services)
    {
        services.AddSingleton<IIntelligenceService>(sp =>
            new IntelligenceService(
                sp.GetRequiredService<IntelligenceConfigurationStore>(),
                sp.GetRequiredService<ILogger<IntelligenceService>>(),
                sp.GetService<Belrorex.Loft.Intelligence.Telemetry.ITelemetryConsentManager>()));

        services.AddSingleton<IDataGovernanceService>(sp =>
            new DataGovernanceService(
                sp.GetRequiredService<IntelligenceConfigurationStore>(),
                sp.GetRequiredService<ILogger<DataGovernanceService>>()));
        services.AddSingleton<IDataQualityMonitor>(sp =>
            new DataQualityMonitorService(
                sp.GetRequiredService<ILogger<DataQualityMonitorService>>()));

        return services;
    }

    /// <summary>
    /// Register interface-group resolution and the intelligence read model used by HTTP and Lumen-facing
    /// network-intelligence APIs.
    /// </summary>
    public static IServiceCollection AddLoftNetworkIntelligence(
        this IServiceCollection services,
        string? metricsDbPath = null,
        string? intelligenceDbPath = null)
    {
        // Defaults match those used in AddLoft and AddLoftIntelligence, so the read model opens
        // the same two files.
        var metricsPath = metricsDbPath ?? DefaultLoftDbPath("metrics.db");
        var intelligencePath = intelligenceDbPath ?? DefaultLoftDbPath("intelligence.db");

        services.TryAddSingleton<Belrorex.Loft.Configuration.ISourceConfigurationLoader>(sp =>
            new YamlSourceConfigurationLoader(
                sp.GetRequiredService<ILogger<YamlSourceConfigurationLoader>>()));
        services.TryAddSingleton<Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver,
            Belrorex.Loft.NetworkIntelligence.ConfiguredInterfaceGroupResolver>();
        services.TryAddSingleton<Belrorex.Loft.NetworkIntelligence.INetworkIntelligenceReadModel>(sp =>
            new Belrorex.Loft.NetworkIntelligence.SqliteNetworkIntelligenceReadModel(
                $"Data Source={metricsPath}",
                $"Data Source={intelligencePath}",
                sp.GetRequiredService<Belrorex.Loft.NetworkIntelligence.IInterfaceGroupResolver>(),
                sp.GetRequiredService<ILogger<Belrorex.Loft.NetworkIntelligence.SqliteNetworkIntelligenceReadModel>>(),
                sp.GetService<Belrorex.Loft.Intelligence.IntelligenceConfigurationStore>()));

        return services;
    }

    private static string DefaultLoftDbPath(string fileName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", fileName);

    /// <summary>
    /// Register the LOFT trading partner surface — repository, health service, detector, partner service, and the
    /// pipeline stage that tracks partners from recorded messages. The LOFT trading partner is distinct from
    /// Core's per-CDC-channel partner configuration.
    /// </summary>
    public static IServiceCollection AddLoftTradingPartners(this IServiceCollection services, string dbPath)
    {
        // Trading partner tables live in the metrics database file passed as dbPath, initialized
        // synchronously on first resolution.
        services.AddSingleton<ITradingPartnerRepository>(sp =>
        {
            var repository = new SqliteTradingPartnerRepository($"Data Source={dbPath}");
            repository.InitializeAsync().GetAwaiter().GetResult();
            return repository;
        });

        services.AddSingleton<ITradingPartnerHealthService>(sp =>
        {
            var repository = sp.GetRequiredService<ITradingPartnerRepository>();
            var logger = sp.GetRequiredService<ILogger<TradingPartnerHealthService>>();
            return new TradingPartnerHealthService(repository, logger);
        });

        services.AddSingleton<ITradingPartnerDetector>(sp =>
        {
            var repository = sp.GetRequiredService<ITradingPartnerRepository>();
            var logger = sp.GetRequiredService<ILogger<TradingPartnerDetector>>();
            return new TradingPartnerDetector(repository, logger);
        });

        services.AddSingleton<ITradingPartnerService>(sp =>
        {
            var repository = sp.GetRequiredService<ITradingPartnerRepository>();
            var health = sp.GetRequiredService<ITradingPartnerHealthService>();
            return new RepositoryBackedTradingPartnerService(repository, health);
        });

        services.TryAddEnumerable(ServiceDescriptor.Scoped<ILoftProcessingStage, Processing.TradingPartnerStage>());

        return services;
    }

    /// <summary>
    /// Registers change provenance: the provenance rules, the version-token policy, the
    /// <see cref="IChangeMarkerStore"/> view of the registered metrics store, the recorder, attribution,
    /// sweep and drift-run projector, and the runtime and interface profile version marker sources.
    /// </summary>
    private static void AddLoftProvenance(IServiceCollection services)
    {
        services.TryAddSingleton<ChangeProvenanceRules>();
        services.TryAddSingleton<VersionTokenPolicy>();

        // The metrics store serves as the marker store. TryAdd keeps an earlier registration intact.
        services.TryAddSingleton<IChangeMarkerStore>(sp => (IChangeMarkerStore)sp.GetRequiredService<ILoftMetricsStore>());
        services.TryAddSingleton<IChangeProvenanceRecorder, ChangeProvenanceRecorder>();
        services.TryAddSingleton<IChangeAttributionService, ChangeAttributionService>();
        services.TryAddSingleton<IChangeProvenanceSweep, ChangeProvenanceSweep>();
        services.TryAddSingleton<IDriftRunChangeProjector, DriftRunChangeProjector>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChangeMarkerSource, LoftRuntimeVersionSource>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChangeMarkerSource, InterfaceProfileVersionSource>());
    }

    // =========================================================================
    // LOFT service control — start/stop/restart the LOFT service
    // =========================================================================

    /// <summary>
    /// Registers the LOFT service control layer: the service controller and its collaborators
    /// (<see cref="IServiceController"/>, <see cref="IListenerPreflight"/>, <see cref="IServiceHealthProbe"/>,
    /// <see cref="IServiceConfigWriter"/>, <see cref="IProcessRunner"/>).
    /// </summary>
    public static IServiceCollection AddLoftServiceControl(this IServiceCollection services)
    {
        services.TryAddSingleton<IProcessRunner, DefaultProcessRunner>();
        services.TryAddSingleton<IServiceController, SystemServiceController>();
        services.TryAddSingleton<IServiceConfigWriter, YamlServiceConfigWriter>();
        services.TryAddSingleton<IServiceHealthProbe, HttpServiceHealthProbe>();
        services.TryAddSingleton<IListenerPreflight, ListenerPreflight>();
        return services;
    }

    /// <summary>
    /// Registers the live message ingestion bus. The bus is an in-process channel;
    /// producers enqueue recorded messages through the message source registry.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Optional delegate to customize ingestion defaults.</param>
    public static IServiceCollection AddLoftIngestion(
        this IServiceCollection services,
        Action<IngestionOptions>? configure = null)
    {
        var options = new IngestionOptions();
        configure?.Invoke(options);
        // Options are configured once at registration; the bus reads the registered instance.
        services.AddSingleton(options);
        services.AddSingleton<IMessageBus>(sp =>
        {
            var opts = sp.GetRequiredService<IngestionOptions>();
            var logger = sp.GetRequiredService<ILogger<ChannelMessageBus>>();
            return new ChannelMessageBus(opts, logger);
        });
        services.AddSingleton<IMessageSourceRegistry>(sp =>
        {
            var bus = sp.GetRequiredService<IMessageBus>();
            var logger = sp.GetRequiredService<ILogger<MessageSourceRegistry>>();
            var loggerFactory = sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
            return new MessageSourceRegistry(bus, logger, loggerFactory);
        });
        // The LOFT-native source configuration store.
        AddLoftSourceConfiguration(services);
        return services;
    }

    /// <summary>
    /// Registers the LOFT-native source configuration store: a YAML source configuration loader plus the
    /// writer. Idempotent.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configPath">
    /// Explicit config file path. When null, the loader resolves its default location.
    /// </param>
    public static IServiceCollection AddLoftSourceConfiguration(
        this IServiceCollection services,
        string? configPath = null)
    {
        // A null configPath makes the loader use its default location. The first registered loader
        // wins, so an earlier registration without a path hides this one's path.
        services.TryAddSingleton<ISourceConfigurationLoader>(sp => new YamlSourceConfigurationLoader(
            sp.GetRequiredService<ILogger<YamlSourceConfigurationLoader>>(),
            configPath));
        services.TryAddSingleton<ISourceConfigurationWriter>(sp => new YamlSourceConfigurationWriter(
            sp.GetRequiredService<ISourceConfigurationLoader>(),
            configPath));
        return services;
    }

    /// <summary>
    /// Adds telemetry collection to LOFT. Collects de-identified message templates, buffers them in a
    /// local SQLite file, exposes the consent state, and registers the
    /// <see cref="TelemetryTransmissionHostedService"/> that sends batches to the configured endpoint.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="telemetryDbPath">Local SQLite path for the buffer. Defaults to ~/.belrorex/loft/telemetry.db.</param>
    /// <param name="transmissionOptions">Outbound batch endpoint + cadence. Defaults fit local-dev; override in production.</param>
    /// <param name="consentConfigPath">Optional override for the consent config path (tests).</param>
    public static IServiceCollection AddLoftTelemetry(
        this IServiceCollection services,
        string? telemetryDbPath = null,
        TelemetryTransmissionOptions? transmissionOptions = null,
        string? consentConfigPath = null)
    {
        // The telemetry buffer defaults to ~/.belrorex/loft/telemetry.db. Its directory is not
        // created here.
        var dbPath = telemetryDbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "telemetry.db");

        // Regional posture and telemetry consent.
        services.TryAddSingleton<IRegionDetector, SystemRegionDetector>();
        // The consent manager depends on the buffer registered below; that works because
        // resolution is deferred until after the container is built.
        services.AddSingleton<Intelligence.Telemetry.ITelemetryConsentManager>(sp =>
            new Intelligence.Telemetry.TelemetryConsentManager(
                consentConfigPath,
                sp.GetRequiredService<IRegionDetector>(),
                sp.GetRequiredService<Intelligence.Telemetry.ITelemetryBuffer>()));

        // De-identification + template extraction.
        services.AddSingleton<Intelligence.Telemetry.ITelemetryDeIdentifier, Intelligence.Telemetry.TelemetryDeIdentifier>();
        services.AddSingleton<Intelligence.Telemetry.IMessageTemplateExtractor, Intelligence.Telemetry.MessageTemplateExtractor>();

        services.AddSingleton<Intelligence.Telemetry.ITelemetryBuffer>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<Intelligence.Telemetry.TelemetryBuffer>>();
            var buffer = new Intelligence.Telemetry.TelemetryBuffer(dbPath, logger);
            buffer.InitializeAsync().GetAwaiter().GetResult();
            return buffer;
        });

        services.AddSingleton<Intelligence.Telemetry.ILoftTelemetryCollector, Intelligence.Telemetry.LoftTelemetryCollector>();

        // Register the ack recognizer only when none is registered yet.
        services.TryAddSingleton<Processing.IAckRecognizer, Processing.AckRecognizer>();

        // Wire telemetry collection into the per-message pipeline.
        services.AddScoped<Processing.ILoftProcessingStage, Processing.TelemetryCollectionStage>();

        // Outbound transmission.
        services.AddSingleton(transmissionOptions ?? new TelemetryTransmissionOptions
        {
            EndpointUrl = "http://127.0.0.1:5000/api/telemetry/vin-batch"
        });

        services.AddSingleton<ITelemetryOutbox, TelemetryBufferOutboxAdapter>();
        services.AddSingleton<TelemetryConsentChecker>();
        // Both interfaces resolve to the one consent checker singleton.
        services.AddSingleton<IConsentChecker>(sp => sp.GetRequiredService<TelemetryConsentChecker>());
        services.AddSingleton<IPhiScanner, ServerPhiValidator>();

        services.AddHttpClient<TelemetryTransmitter>();
        // The typed client is registered transient by AddHttpClient, so ITelemetryTransmitter is
        // created once from it and then kept for the process lifetime as a singleton.
        services.AddSingleton<ITelemetryTransmitter>(sp => sp.GetRequiredService<TelemetryTransmitter>());

        services.AddHostedService<TelemetryTransmissionHostedService>();

        return services;
    }

    // =========================================================================
    // FHIR Monitoring Registration Methods
    // =========================================================================

    /// <summary>
    /// Registers FHIR monitoring services.
    /// </summary>
    public static IServiceCollection AddLoftFhirMonitoring(this IServiceCollection services)
    {
        // Register SMART token manager as singleton (shared across connectors)
        services.AddSingleton<ISmartTokenManager>(sp =>
        {
            // This HttpClient is created directly and owned by the singleton, not obtained from
            // the factory.
            var httpClient = new HttpClient();
            var logger = sp.GetRequiredService<ILogger<SmartTokenManager>>();
            return new SmartTokenManager(httpClient, logger);
        });

        // Register FHIR endpoint health checker
        services.AddScoped<IFhirEndpointHealthChecker>(sp =>
        {
            // Uses the named "fhir" client, which this method does not configure, so it gets
            // factory defaults unless that name is configured elsewhere.
            var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("fhir");
            var logger = sp.GetRequiredService<ILogger<FhirEndpointHealthChecker>>();
            return new FhirEndpointHealthChecker(httpClient, logger);
        });

        // Register FHIR resource tracker
        services.AddScoped<FhirResourceTracker>(sp =>
        {
            var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("fhir");
            var tokenManager = sp.GetRequiredService<ISmartTokenManager>();
            var metricsStore = sp.GetRequiredService<ILoftMetricsStore>();
            var logger = sp.GetRequiredService<ILogger<FhirResourceTracker>>();
            return new FhirResourceTracker(httpClient, tokenManager, metricsStore, logger);
        });

        // Register FHIR response time monitor
        services.AddScoped<FhirResponseTimeMonitor>(sp =>
        {
            var alertRegistry = sp.GetRequiredService<IAlertProviderRegistry>();
            var metricsStore = sp.GetRequiredService<ILoftMetricsStore>();
            var logger = sp.GetRequiredService<ILogger<FhirResponseTimeMonitor>>();
            return new FhirResponseTimeMonitor(alertRegistry, metricsStore, logger);
        });

        // Register FHIR validation processor
        services.AddScoped<FhirValidationProcessor>(sp =>
        {
            // IFHIRValidator must be registered by the caller, or resolving the processor fails.
            var fhirValidator = sp.GetRequiredService<IFHIRValidator>();
            var metricsStore = sp.GetRequiredService<ILoftMetricsStore>();
            var alertRegistry = sp.GetRequiredService<IAlertProviderRegistry>();
            var logger = sp.GetRequiredService<ILogger<FhirValidationProcessor>>();
            return new FhirValidationProcessor(fhirValidator, metricsStore, alertRegistry, logger);
        });

        return services;
    }

    /// <summary>
    /// Registers the Mirth HTTP client. Kept separate from AddLoft so Mirth-specific wiring stays out
    /// of the core LOFT service graph.
    /// </summary>
    public static IServiceCollection AddLoftMirthClient(this IServiceCollection services, MirthClientOptions options)
    {
        // The typed client takes the server address and credentials from these options.
        services.AddSingleton(options);
        services.AddHttpClient<IMirthClient, MirthRestClient>();
        return services;
    }

    public static IServiceCollection AddLoftRhapsodyClient(this IServiceCollection services, RhapsodyClientOptions options)
    {
        services.AddSingleton(options);
        services.AddHttpClient<IRhapsodyClient, RhapsodyRestClient>();
        return services;
    }

    public static IServiceCollection AddLoftMllpClient(this IServiceCollection services)
    {
        // Called from the file-watcher AddLoft overload; TryAdd keeps a caller's MLLP client.
        services.TryAddTransient<IMllpClient, MllpClient>();
        return services;
    }
}
