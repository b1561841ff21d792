using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Application.Services.Configuration;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Semantic;
using Belrorex.Core.Application.Services.Validation;
using Belrorex.Core.Application.Services.VendorIntelligence;
using Belrorex.Core.Infrastructure.Data;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4;
using Belrorex.Loft.Compliance.Configuration;
using Belrorex.Loft.Data;
using Belrorex.Loft.Extensions;
using Belrorex.Loft.Sources.Mirth;
using Belrorex.Loft.Sources.Rhapsody;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.Loft;

public class LoftRegistrationTests
{
    /// <summary>
    /// Every service the AddLoft… registrations add resolves on the SQLite path the Bridge takes,
    /// with the other Loft parts beside it, all files under one temporary folder.
    /// </summary>
    [Fact]
    public async Task Every_service_the_loft_registrations_add_resolves()
    {
        var root = Directory.CreateTempSubdirectory("loft-registration").FullName;
        var metrics = Path.Combine(root, "loft", "metrics.db");
        var intelligence = Path.Combine(root, "loft", "intelligence.db");

        var bridge = Host(root);
        bridge.AddLoft(new LoftDataConfiguration { SqliteDbPath = metrics });
        bridge.AddLoftIntelligence(intelligence);
        bridge.AddLoftCompliance(new ComplianceConfiguration { OutputDirectory = Path.Combine(root, "compliance") });
        bridge.AddLoftComplianceFacade();
        bridge.AddLoftNetworkIntelligence(metrics, intelligence);
        bridge.AddLoftCommissioning(Path.Combine(root, "commission"));
        bridge.AddLoftDependencyReachability(Path.Combine(root, "reachability"));
        bridge.AddLoftSourceConfiguration(Path.Combine(root, "sources.yaml"));
        bridge.AddLoftIngestion();
        bridge.AddLoftAgentTools();
        bridge.AddLoftEnterprise();
        bridge.AddLoftTrends();
        bridge.AddLoftCollectionContract();
        bridge.AddLoftEngineFloor();
        bridge.AddLoftServiceControl();
        bridge.AddLoftTelemetry(Path.Combine(root, "telemetry.db"), consentConfigPath: Path.Combine(root, "consent.json"));
        bridge.AddLoftFhirMonitoring();
        bridge.AddLoftMirthClient(new MirthClientOptions { BaseUrl = "http://127.0.0.1:8443", Auth = new MirthAuth.Basic("u", "p") });
        bridge.AddLoftRhapsodyClient(new RhapsodyClientOptions { BaseUrl = "http://127.0.0.1:8444", Auth = new RhapsodyAuth.StaticToken("t") });
        bridge.AddLoftDeploymentProfile(Path.Combine(root, "profile.yaml"));
        bridge.AddLoftAlerting();
        bridge.AddLoftMllpClient();
        await ResolveAllAsync(bridge);
    }

    /// <summary>The Core services Loft takes from its host (the Bridge registers these).</summary>
    private static IServiceCollection Host(string root)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AI:StatePath"] = Path.Combine(root, "ai-settings.json") })
            .Build());
        services.AddSingleton<IDiagnosisDataSource, Icd10DiagnosisDataSource>();
        services.AddSingleton<ISemanticCheckRunner, SemanticCheckRunner>();
        services.AddSingleton<IVendorProfileService, VendorProfileService>();
        services.AddSingleton<IMessageValidationService, MessageValidationService>();
        services.AddSingleton<IVendorDetectionService, VendorDetectionService>();
        services.AddSingleton<IPhiDetector, PhiDetector>();
        services.AddSingleton<IFHIRValidator, FHIRValidator>();
        services.AddSingleton<IAIConfigurationService, AIConfigurationService>();
        services.AddSingleton<IAIProviderResolver, AIProviderResolver>();
        services.AddSingleton<IJudgeAccessPolicy, JudgeAccessPolicy>();
        services.AddSingleton<ISemanticReviewToolHandler, SemanticReviewToolHandler>();
        services.AddSingleton<LumenToolResultJsonCodec>();
        services.AddSingleton<ILumenArtifactStore>(_ => new FileLumenArtifactStore(Path.Combine(root, "artifacts")));
        return services;
    }

    private static async Task ResolveAllAsync(IServiceCollection services)
    {
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        await using var scope = provider.CreateAsyncScope();
        foreach (var type in services.Where(d => !d.IsKeyedService && !d.ServiceType.IsGenericTypeDefinition)
                     .Select(d => d.ServiceType).Distinct())
        {
            Assert.All(scope.ServiceProvider.GetServices(type), Assert.NotNull);
        }
    }
}
