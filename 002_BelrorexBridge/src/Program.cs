// =============================================================================
// Program.cs — Belrorex.Bridge bootstrap (Minimal API + DI composition)
// =============================================================================
//
// This is the composition root for Bridge.
// It wires together:
//   - HTTP endpoints (WorkflowEndpoints and the health / tenant probes)
//   - Domain services (profiles, rules, conformance, conversion, anonymization)
//   - Loft persistence via the shared Belrorex.Loft repository layer
//
// ARCHITECTURAL PRINCIPLE:
// Bridge is an adapter layer. It contains no business logic — it translates
// between HTTP and your domain services. Every endpoint:
//   1. Reads the request (query params, headers, body)
//   2. Calls one or more domain service methods
//   3. Formats the result as JSON with a standard envelope
//   4. Handles errors with appropriate HTTP status codes
//
// Bridge also hosts BackgroundTelemetryForwarder (HostedService) when a cloud
// telemetry endpoint is configured, or when a loopback endpoint is set and
// customer telemetry is included.

/// <summary>The <c>Belrorex.Bridge</c> root namespace.</summary>
namespace Belrorex.Bridge;

using Microsoft.AspNetCore.SignalR;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Endpoints;
using Belrorex.Bridge.Configuration;
using Belrorex.Bridge.Services.FeatureFlags;
using Belrorex.Bridge.Services.Billing;
using Belrorex.Bridge.Services.Direct;
using Belrorex.Bridge.Services.LumenAdmin;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Bridge.Telemetry;
using Belrorex.Core.Application.Adapters;
using Belrorex.Core.Application.Events;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Workflow;
using Belrorex.Core.Application.Services;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Workflow;
using Belrorex.Loft.Data;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Security;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Service mode (--service [--config path]): the Windows Service / systemd host instead of the web host.
        var serviceArgs = Belrorex.Bridge.Services.ServiceHost.ServiceArgParser.Parse(args);
        if (serviceArgs.IsServiceMode)
        {
            await Belrorex.Bridge.Services.ServiceHost.ServiceModeHost.RunAsync(serviceArgs, args);
            return;
        }

        var sentryDsn = Environment.GetEnvironmentVariable("SENTRY_DSN");

        // Kestrel bind mode:
        //   MODE=bridge-host (default) → 0.0.0.0
        //   ASPNETCORE_URLS or MODE=bridge-loopback → 127.0.0.1:*
        // WebApplicationBuilder binds 0.0.0.0 by default; LOFT_HOST change alone does not move Kestrel off all interfaces.
        BelrorexProcessMode.EnforceDeliveryHostContract(args);

        var builder = WebApplication.CreateBuilder(args);

        // Sentry crash + APM — Bridge is the cloud dispatch surface (POST /api/v1/* ingress).
        // DSN from env "SENTRY_DSN". Empty → Sentry is not wired.
        // https://docs.sentry.io/platforms/dotnet/guides/aspnetcore/
        if (!string.IsNullOrWhiteSpace(sentryDsn))
        {
            builder.WebHost.UseSentry(options =>
            {
                options.Dsn = sentryDsn;
                options.Environment = builder.Environment.EnvironmentName;
                options.Release = typeof(Program).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
                options.TracesSampleRate = 0.1;
                options.SendDefaultPii = false;
            });
        }

        builder.AddServiceDefaults();

        // CORS — lumen-studio (untrusted browser origin) is the primary caller here.
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                var corsOrigins = builder.Configuration
                    .GetSection("Loft:Server:CorsOrigins")
                    .Get<string[]>()
                    ?? new[] { "http://localhost:3000" };

                var isDevelopment = builder.Environment.IsDevelopment();
                policy.SetIsOriginAllowed(origin =>
                    corsOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase) ||
                    (isDevelopment &&
                     Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
                     uri.IsLoopback));

                policy.AllowAnyHeader()
                    .AllowAnyMethod()
                    .AllowCredentials()
                    .WithExposedHeaders(
                        "X-Belrorex-Effective-Seed",
                        "X-Belrorex-Determinism-Version",
                        "X-Belrorex-As-Of",
                        "X-Belrorex-Engine-Version");
            });
        });

        builder.Services.AddBelrorexGatewayClient();

        builder.Services.AddSingleton<IAIConfigurationService>(sp => sp.GetRequiredService<AIConfigurationService>());
        builder.Services.AddSingleton<IAICredentialReferenceResolver>(sp => sp.GetRequiredService<AzureKeyVaultCredentialReferenceResolver>());

        // SignalR — the hub filter prefills TenantContext.
        builder.Services.AddSignalR(options =>
        {
            options.AddFilter(new EntitlementHubFilter());
        });

        // JSON console output.
        builder.Logging.ClearProviders()
            .AddJsonConsole(options =>
            {
                options.IncludeScopes = true;
                options.TimestampFormat = "O";
                options.UseUtcTimestamp = true;
                options.JsonWriterOptions = new System.Text.Json.JsonWriterOptions { Indented = false };
            });
        builder.Services.Configure<HostOptions>(o =>
        {
            o.ShutdownTimeout = TimeSpan.FromSeconds(30);
            o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
        });

        // Feature flag service — flags are read from the "FeatureFlags" configuration section.
        builder.Services.AddSingleton<IFeatureFlagService>(sp =>
        {
            var service = new InMemoryFeatureFlagService();

            var flagSection = builder.Configuration.GetSection("FeatureFlags");
            var options = flagSection.Get<FeatureFlagOptions>();

            if (options?.Flags is not null)
            {
                foreach (var flag in options.Flags)
                {
                    service.SetFlag(flag.Name, flag.Enabled, flag.Percentage, flag.OrgIds);
                }
            }

            return service;
        });

        // Per-package limits over Postgres via PackageLimitLoftRepository.
        // Loft enabled + a Postgres connection string are mandatory — the limit
        // table is the sole source of per-package caps; there is no hardcoded
        // fallback. Misconfigured hosts fail at startup with O-D02-033.
        if (builder.Configuration.GetValue<bool>("Loft:Server:Enabled", false))
        {
            var limitConnectionString = builder.Configuration.GetConnectionString("limit-store")
                ?? Environment.GetEnvironmentVariable("LOFT_DEV_LIMIT_CONNECTION")
                ?? builder.Configuration.GetValue<string>("LOFT_DEV_LIMIT_CONNECTION");
            if (string.IsNullOrEmpty(limitConnectionString))
            {
                throw new InvalidOperationException(
                    "O-D02-033: Bridge requires a PackageLimitProvider connection — " +
                    "set ConnectionStrings__limit-store (Container App Job / AppHost) " +
                    "or LOFT_DEV_LIMIT_CONNECTION (Windows Reference Install adapter test harness).");
            }

            builder.Services.AddTransient<IPackageLimitProvider>(_ =>
                new PackageLimitLoftRepository(limitConnectionString));

            // Startup pre-warm so the limit store is reached before first traffic.
            builder.Services.AddHostedService<TenantContextPrewarmHostedService>();
        }

        // GenerationEngine — inlined from Core.Infrastructure.
        builder.Services.AddTransient<Belrorex.Core.Application.Interfaces.Generation.IMessageGenerationService, Belrorex.Core.Services.MessageGeneration.GenerationEngine>();

        // Register Core application services.
        builder.Services.AddTransient<IWorkflowScenarioCatalog, WorkflowScenarioCatalog>();

        // Session hook registry (ADR-044: agent-persona sessions)
        builder.Services.AddSingleton<ISessionHookRegistry, SessionHookRegistry>();

        // Enum naming and casing so the existing client contracts stay unchanged.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });

        // Tenant context (header-injected by the gateway in cloud).
        builder.Services.AddTenantContext();

        // Forward-only entitlement snapshot.
        builder.Services.AddSingleton(sp => FreePublicBetaOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
        builder.Services.AddSingleton<LocalEntitlementSnapshotService>();
        builder.Services.AddSingleton<SupabaseEntitlementSnapshotService>();
        var cloudEntitlements = builder.Configuration.GetValue<bool?>("Belrorex:CloudEntitlements") ?? false;
        builder.Services.AddSingleton<IEntitlementSnapshotService>(sp =>
        {
            IEntitlementSnapshotService inner = cloudEntitlements
                ? sp.GetRequiredService<SupabaseEntitlementSnapshotService>()
                : sp.GetRequiredService<LocalEntitlementSnapshotService>();

            return new FreePublicBetaEntitlementSnapshotService(
                inner,
                sp.GetRequiredService<FreePublicBetaOptions>());
        });

        // Usage metering — tier-scoped daily caps (Supabase usage_events + rpc, or no-op cap in local dev).
        builder.Services.AddSingleton<IUsageMeteringService, UsageMeteringService>();

        // ADR-045: server-side CDP→OTel bridge (used by Native Adapter).
        builder.Services.AddSingleton<CdpBridgeService>();

        // ADR-050 (2.3.3): translator-side adapter registry.
        builder.Services.AddSingleton<AdapterRegistryFacade>();
        builder.Services.AddTransient<IAdapterExecutionService, AdapterExecutionService>();
        builder.Services.AddHostedService<AdapterRegistryBootstrapHostedService>();

        // Loft persistence.
        builder.EnableLoftPersistence();

        // Belrorex.Bridge.Services.Direct: per-capability services that reference Loft domain types directly.
        builder.Services.AddScoped<GroupService>();
        builder.Services.AddScoped<TemplateService>();
        builder.Services.AddScoped<CorpusService>();
        builder.Services.AddScoped<PackageHistoryService>();
        builder.Services.AddScoped<MetricsViewService>();
        // Cohort document service — reads cohort_document rows from the shared durable store.
        builder.Services.AddScoped<ICohortDocumentService, CohortDocumentService>();

        // Session context bags.
        builder.Services.AddScoped<SessionGroupContext>();
        builder.Services.AddScoped<PersonaBaselineService>();
        builder.Services.AddScoped<IPersonaProfileStore, PersonaProfileStore>();
        builder.Services.AddScoped<IPersonaSessionBridge, PersonaSessionBridge>();
        builder.Services.AddScoped<IBaselineService, BaselineService>();

        // /v3/* MCP consumer endpoints (ADR-055) — DTO marshal over
        // the same Core application services.
        builder.Services.AddScoped<Belrorex.Bridge.Services.Direct.IMcpConsumerService, Belrorex.Bridge.Services.Direct.McpConsumerService>();

        // ADR-062 — Foundry-clone endpoints.
        builder.Services.AddScoped<IFoundryCloneService, FoundryCloneService>();

        builder.Services.AddLogging();

        // ADR-035: on-box telemetry forwarder. Drains the ITelemetrySink ring buffer.
        // Gating:
        //   • Belrorex:Telemetry:CloudEndpoint set → cloud tier.
        //   • Loopback endpoint only + IncludeCustomerTelemetry=true → customer loopback mode.
        var cloudTelemetryEndpoint = builder.Configuration
            .GetValue<string>("Belrorex:Telemetry:CloudEndpoint")?.Trim();
        var loopbackEndpoint = Environment.GetEnvironmentVariable("BELROREX_TELEMETRY_LOOPBACK_ENDPOINT");
        var includeCustomerTelemetry = builder.Configuration
            .GetValue<bool?>("Belrorex:IncludeCustomerTelemetry") ?? false;
        if (!string.IsNullOrWhiteSpace(cloudTelemetryEndpoint)
            || (!string.IsNullOrWhiteSpace(loopbackEndpoint) && includeCustomerTelemetry))
        {
            builder.Services.AddSingleton<ITelemetrySink, TelemetrySink>();
            builder.Services.AddHostedService<BackgroundTelemetryForwarder>();
        }

        builder.Services.AddBridgeServices(builder.Configuration, builder.Environment);

        // Build the application
        var app = builder.Build();
        var startTime = DateTime.UtcNow;

        // ─── Health & Info Endpoints ────────────────────────────────────────────

        // Health endpoint — GET /api/v1/health
        app.MapGet("/api/v1/health", async (IServiceProvider sp, HttpResponse response) =>
        {
            response.Headers["X-Belrorex-Bridge"] = "Belrorex.Bridge";
            response.Headers["X-Belrorex-Bridge-Pid"] = System.Environment.ProcessId.ToString();

            var checks = new Dictionary<string, object>();
            var overall = "healthy";

            try
            {
                var repository = sp.GetService<ILoftRepository>();
                checks["loft_db"] = repository is not null ? "connected" : "not_configured";
            }
            catch
            {
                checks["loft_db"] = "unavailable";
                overall = "degraded";
            }

            // Lightweight usage probe. GetCapStatusAsync encapsulates
            // tier resolution and cheap local fallbacks, so it
            // remains safe for a public health endpoint.
            var usage = sp.GetRequiredService<IUsageMeteringService>();
            var capStatus = await usage.GetCapStatusAsync("message_generated", 100);

            var telemetry = sp.GetService<ITelemetrySink>();

            return Results.Ok(new
            {
                status = overall,
                timestamp = DateTime.UtcNow,
                version = typeof(Program).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev",
                uptimeSeconds = (int)(DateTime.UtcNow - startTime).TotalSeconds,
                checks,
                usage = new
                {
                    enabled = true,
                    messageGenerated = new
                    {
                        cap = capStatus.DailyCap,
                        remaining = capStatus.Remaining,
                        resetsAt = capStatus.ResetsAt
                    }
                },
                telemetry = new
                {
                    forwarding = telemetry?.ForwardingConfigured ?? false
                }
            });
        });

        // Header-forward auth proof — GET /api/v1/auth/ping-tier
        app.MapGet("/api/v1/auth/ping-tier", (TenantContext tenant) => Results.Ok(new
        {
            status = "active",
            orgId = tenant.OrgId,
            userId = tenant.UserId
        }));

        // Tenant context probe — GET /api/v1/tenant-context
        app.MapGet("/api/v1/tenant-context", (TenantContext tenant) => Results.Ok(new
        {
            orgId = tenant.OrgId,
            userId = tenant.UserId,
            email = tenant.Email,
            subscriptionTier = tenant.SubscriptionTier,
            isAuthenticated = tenant.IsAuthenticated
        }));

        // WorkflowEndpoints — guided multi-step demo scenarios (ADR-015)
        WorkflowEndpoints.MapWorkflowEndpoints(app.MapGroup("/api/v1"));
        // Generation.Endpoints owns /v1/engine/generate/batch (ADR-057).
        app.MapBelrorexGatewayEndpoints();
        WorkflowEndpoints.MapWorkflowCatalogEndpoints(app.MapGroup("/api/v1"));
        McpConsumerEndpoints.MapMcpConsumerEndpoints(app);
        FoundryCloneEndpoints.MapFoundryCloneEndpoints(app);
        EngineEndpoints.MapEngineBuilderEndpoints(app);
        app.MapBridgeEndpoints();

        var listenUrl = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://localhost:5000";
        app.Lifetime.ApplicationStarted.Register(() =>
            Belrorex.Bridge.Configuration.LocalBridgeDiscoveryRegistry.Publish(listenUrl));
        var gatewayPath = Environment.GetEnvironmentVariable("BELROREX_GATEWAY_BASE_URL") is { Length: > 0 } gw
            ? $"  gateway={gw}"
            : "";
        Console.Error.WriteLine(
            $"{Belrorex.Core.Telemetry.PlatformTelemetry.ProductNames.Bridge} started  grant={Belrorex.Core.Services.Infrastructure.FieryWinchAuthorization.GrantName}  listen={listenUrl}  pid={System.Environment.ProcessId}{gatewayPath}");

        await app.RunAsync();
    }
}
