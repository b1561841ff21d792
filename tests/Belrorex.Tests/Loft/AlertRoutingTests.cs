using Belrorex.Loft.Alerts;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.Loft;

public class AlertRoutingTests
{
    [Fact]
    public async Task A_repeated_alert_is_sent_once_and_only_to_its_sources_channel()
    {
        var dir = Directory.CreateTempSubdirectory("loft-routing").FullName;
        using var services = new ServiceCollection().AddLogging().AddLoftAlerting().BuildServiceProvider();
        var registry = services.GetRequiredService<IAlertProviderRegistry>();
        var ops = Path.Combine(dir, "ops.jsonl");
        var lab = Path.Combine(dir, "lab.jsonl");
        registry.Register(new FileAlertProvider(ops), "ops");
        registry.Register(new FileAlertProvider(lab), "lab");
        registry.ApplyRouting(AlertRoutingTable.FromSources(
            [new SourceDefinition { Name = "adt-feed", InterfaceId = "ADT1", AlertChannels = ["ops"] }],
            new HashSet<string>(["ops", "lab"], StringComparer.OrdinalIgnoreCase)));

        LoftAlert Alert(string interfaceId) => new()
        {
            FilePath = "/in/adt.hl7", Severity = "Error", Summary = $"Validation failed on {interfaceId}",
            Timestamp = DateTime.UtcNow, ErrorCount = 1, WarningCount = 0, InterfaceId = interfaceId
        };

        await registry.SendAlertToAllAsync(Alert("ADT1"));
        await registry.SendAlertToAllAsync(Alert("ADT1"));
        await registry.SendAlertToAllAsync(Alert("ORU9"));

        var opsLines = File.ReadAllLines(ops);
        var labLines = File.ReadAllLines(lab);
        Assert.Equal(2, opsLines.Length);
        Assert.Single(labLines);
        Assert.Contains("ORU9", labLines[0]);
    }
}
