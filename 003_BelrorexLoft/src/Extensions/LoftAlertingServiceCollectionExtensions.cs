using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Alerts.Investigation;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Metrics;
using Belrorex.Loft.Intelligence.Cloud;
using Belrorex.Loft.Alerts.Rules;

namespace Belrorex.Loft.Extensions;

public static class LoftAlertingServiceCollectionExtensions
{
    /// <summary>
    /// Plain AddSingleton calls here add a second registration if this is called twice; the TryAdd
    /// calls keep the first registration instead.
    /// </summary>
    public static IServiceCollection AddLoftAlerting(this IServiceCollection services)
    {
        // Alert Agility infrastructure
        services.AddSingleton<IAlertDeduplicator>(_ => new AlertDeduplicator());
        // TryAdd lets a host register its own PHI scanner before this call and keep it.
        services.TryAddSingleton<IPhiScanner, ServerPhiValidator>();  // Non-PHI default
        services.AddSingleton<IAlertEgressScrubber, AlertEgressScrubber>();
        services.AddSingleton<IAlertProviderRegistry>(sp =>
        {
            // GetService rather than GetRequiredService, so the registry is built with null
            // collaborators if these services are removed.
            var deduplicator = sp.GetService<IAlertDeduplicator>();
            var registry = new AlertProviderRegistry(deduplicator: deduplicator, egressScrubber: sp.GetService<IAlertEgressScrubber>());
            // The console provider is registered on every registry built here, so alerts always
            // reach standard error.
            registry.Register(new ConsoleAlertProvider(Console.Error)); // Always available as baseline
            return registry;
        });
        services.AddSingleton<IAlertEscalationService>(_ => new AlertEscalationService());
        services.AddScoped<IDailyDigestService, DailyDigestService>();
        services.AddSingleton<IAlertConfigurationLoader>(sp =>
            new YamlAlertConfigurationLoader(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<YamlAlertConfigurationLoader>>()));
        // Rule engine registrations
        services.AddSingleton<ISilenceWindowEvaluator, SilenceWindowEvaluator>();
        // Built with no chains, so it escalates nothing until configured elsewhere.
        services.AddSingleton<EscalationChainExecutor>(sp => new EscalationChainExecutor(
            [],  // Default empty chain list
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<EscalationChainExecutor>>()));
        // Shared evaluation context
        services.AddSingleton<IRuleEvaluationContext, NoOpRuleEvaluationContext>();
        // Built-in rule plugins
        services.AddSingleton<IAlertRulePlugin, ThresholdRulePlugin>();
        // Several IAlertRulePlugin registrations are kept together; resolving the enumerable
        // yields them in this order.
        services.AddSingleton<IAlertRulePlugin, DeadInterfaceRulePlugin>();
        services.AddSingleton<IAlertRulePlugin, PatternRulePlugin>();
        // Persist every alert emission to the investigation timeline.
        // Prefer the AlertCase service when registered. Fall back to the metrics store
        // history sink. Last fallback is the null sink so the pipeline
        // still works in tests/console tooling that didn't register persistence.
        services.TryAddSingleton<IAlertHistorySink>(sp =>
            (IAlertHistorySink?)sp.GetService<IAlertCaseService>()
            ?? (IAlertHistorySink?)sp.GetService<ILoftMetricsStore>()
            ?? NullAlertHistorySink.Instance);
        // Registered after the history sink and plugins it may depend on; order matters only for
        // the TryAdd calls above.
        services.AddSingleton<IAlertRuleEngine, AlertRuleEngine>();
        return services;
    }
}
