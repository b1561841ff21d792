using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Standards;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Loft.Extensions;
using Belrorex.Loft.Metrics;
using Belrorex.Tests.Hl7;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.Loft;

public class LoftInterfaceWatchTests
{
    [Fact]
    public async Task A_file_dropped_into_an_active_interfaces_folder_is_processed_and_a_stopped_one_is_not_watched()
    {
        var dataPath = Directory.CreateTempSubdirectory("loft-watch").FullName;
        var inbox = Directory.CreateDirectory(Path.Combine(dataPath, "inbox")).FullName;
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Loft:InterfaceRegistryPath"] = Path.Combine(dataPath, "interfaces.json") }).Build());
        services.AddSingleton<IMessageValidationService>(Hl7ServiceFactory.Validation());
        services.AddSingleton<IStandardValidationPlugin, HL7v2StandardPlugin>();
        services.AddSingleton<IStandardHeaderExtractor, HL7v2HeaderExtractor>();
        services.AddLoft(new Belrorex.Loft.Data.LoftDataConfiguration { SqliteDbPath = Path.Combine(dataPath, "metrics.db") });
        services.AddSingleton<ILoftInterfaceManager, LoftInterfaceManager>();
        services.AddSingleton<LoftInterfaceWatchService>();
        await using var provider = services.BuildServiceProvider();
        var store = provider.GetRequiredService<ILoftMetricsStore>();
        await store.InitializeAsync();
        var manager = provider.GetRequiredService<ILoftInterfaceManager>();
        var watch = provider.GetRequiredService<LoftInterfaceWatchService>();
        var iface = await manager.CreateAsync(new CreateInterfaceRequest { Name = "ADT in", DirectoryPath = inbox });
        await manager.UpdateAsync(iface.Id, new UpdateInterfaceRequest { Enabled = true });

        await watch.ReconcileAsync(CancellationToken.None);
        // No PID-3, PID-5 or PV1: the message fails validation.
        await File.WriteAllTextAsync(Path.Combine(inbox, "a.hl7"),
            "MSH|^~\\&|LAB|HOSP|EHR|HOSP|20240101120000||ADT^A01|MSG0001|P|2.5\rEVN|A01|20240101120000\rPID|1\r");
        // Metrics are recorded before the alert, so wait for the alert.
        for (var i = 0; i < 100 && (await store.GetRecentAlertsAsync(TimeSpan.FromHours(1))).Count == 0; i++)
            await Task.Delay(100);

        var metrics = await store.GetMetricsAsync();
        Assert.Equal(1, metrics.TotalMessagesProcessed);
        Assert.Equal(0, metrics.TotalSuccesses);
        var alert = Assert.Single(await store.GetRecentAlertsAsync(TimeSpan.FromHours(1)));
        Assert.Equal("ADT^A01", alert.MessageType);

        await manager.UpdateAsync(iface.Id, new UpdateInterfaceRequest { Enabled = false });
        await watch.ReconcileAsync(CancellationToken.None);
        await File.WriteAllTextAsync(Path.Combine(inbox, "b.hl7"),
            "MSH|^~\\&|LAB|HOSP|EHR|HOSP|20240101120000||ADT^A01|MSG0002|P|2.5\rPID|1\r");
        await Task.Delay(1000);
        Assert.Equal(1, (await store.GetMetricsAsync()).TotalMessagesProcessed);
    }
}
