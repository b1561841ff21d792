using Belrorex.Loft.Alerts;
using Belrorex.Loft.Alerts.Rules;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.Loft;

public class AlertRuleEngineTests
{
    private sealed class ErrorRateContext : IRuleEvaluationContext
    {
        public double ErrorRate { get; set; }
        public Task<double> GetErrorRateAsync(string interfaceId, TimeSpan window, CancellationToken ct) => Task.FromResult(ErrorRate);
        public Task<long> GetMessageVolumeAsync(string interfaceId, TimeSpan window, CancellationToken ct) => Task.FromResult(0L);
        public Task<TimeSpan?> GetTimeSinceLastMessageAsync(string interfaceId, CancellationToken ct) => Task.FromResult<TimeSpan?>(null);
        public Task<long> GetPatternMatchCountAsync(string interfaceId, string field, string pattern, TimeSpan window, CancellationToken ct) => Task.FromResult(0L);
    }

    [Fact]
    public async Task A_threshold_rule_from_yaml_fires_once_and_then_resolves()
    {
        var context = new ErrorRateContext { ErrorRate = 12 };
        var services = new ServiceCollection().AddLogging().AddLoftAlerting();
        services.AddSingleton<IRuleEvaluationContext>(context);
        // Firing and recovery share one incident key; with no dedup window the recovery that
        // follows at once is delivered too.
        services.AddSingleton<IAlertDeduplicator>(new AlertDeduplicator(TimeSpan.Zero));
        using var provider = services.BuildServiceProvider();
        var file = Path.Combine(Directory.CreateTempSubdirectory("loft-rules").FullName, "alerts.jsonl");
        provider.GetRequiredService<IAlertProviderRegistry>().Register(new FileAlertProvider(file));
        var config = provider.GetRequiredService<IAlertConfigurationLoader>().Parse("""
            rules:
              - name: adt-errors
                type: threshold
                interface_id: ADT1
                severity: Critical
                description: error rate above 5%
                metric: error_rate
                operator: ">"
                value: 5
                window: 15m
            """);
        var engine = provider.GetRequiredService<IAlertRuleEngine>();
        engine.ReloadRules(config);

        await engine.EvaluateAsync(CancellationToken.None);
        await engine.EvaluateAsync(CancellationToken.None);
        Assert.Equal(AlertRuleState.Firing, engine.GetRules().Single().State);

        context.ErrorRate = 1;
        await engine.EvaluateAsync(CancellationToken.None);

        var lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"Severity\":\"Critical\"", lines[0]);
        Assert.Contains("\"Severity\":\"Resolved\"", lines[1]);
        Assert.Equal(AlertRuleState.Normal, engine.GetRules().Single().State);
    }
}
