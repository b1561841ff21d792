using System.Net;
using System.Text.Json;
using Belrorex.Bridge.Services.ServiceHost;
using Belrorex.Loft.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Belrorex.Tests.Bridge;

/// <summary>Service mode (J5): <c>--service --config FILE.yaml</c> hosts the Loft ingestion, processor, alerting, health listener and file log.</summary>
public class ServiceModeTests
{
    [Fact]
    public async Task File_watcher_source_feeds_the_processor_which_records_and_alerts_and_the_health_listener_reports_it()
    {
        var root = Directory.CreateTempSubdirectory("belrorex-service-").FullName;
        var inbox = Directory.CreateDirectory(Path.Combine(root, "inbox")).FullName;
        var port = Loopback.FreePort();
        var config = Path.Combine(root, "config.yaml");
        await File.WriteAllTextAsync(config, $"""
            loft:
              health_port: {port}
              log:
                path: {Path.Combine(root, "logs")}
              sources:
                - name: adt-inbox
                  type: file_watcher
                  path: {inbox}
                  filter: "*.hl7"
                  interface_id: adt-in
            """);
        // The setting comes first: the host's command-line configuration reads "/tmp/…" after --config as a key.
        string[] args = [$"--Belrorex:DataPath={Path.Combine(root, "data")}", "--service", "--config", config];

        using var host = await ServiceModeHost.BuildAsync(ServiceArgParser.Parse(args), args);
        await host.StartAsync();
        try
        {
            using var http = new HttpClient();
            JsonElement health = default;
            var written = false;
            for (var attempt = 0; attempt < 300; attempt++)
            {
                await Task.Delay(100);
                try
                {
                    health = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/health")).RootElement;
                }
                catch (HttpRequestException)
                {
                    continue; // the listener is still starting
                }

                // The file goes in once the watcher is listening, so its creation is not missed.
                if (!written && health.GetProperty("listeners")[0].GetProperty("status").GetString() == "active")
                {
                    // An ADT^A01 without EVN and PV1: processed, counted as an error, and alerted on.
                    await File.WriteAllTextAsync(Path.Combine(inbox, "a01.hl7"),
                        "MSH|^~\\&|ADT1|GHH|LAB|GHH|202612131200||ADT^A01|MSG00002|P|2.5\rPID|1||\r");
                    written = true;
                }

                if (health.GetProperty("metrics").GetProperty("alerts_today").GetInt32() > 0)
                    break;
            }

            Assert.Equal("healthy", health.GetProperty("status").GetString());
            Assert.Equal("active", health.GetProperty("listeners")[0].GetProperty("status").GetString());
            Assert.Equal("adt-inbox", health.GetProperty("listeners")[0].GetProperty("name").GetString());
            Assert.Equal(1, health.GetProperty("metrics").GetProperty("messages_today").GetInt32());
            Assert.Equal(1, health.GetProperty("metrics").GetProperty("alerts_today").GetInt32());
            var metrics = await host.Services.GetRequiredService<ILoftMetricsStore>().GetMetricsAsync();
            Assert.Equal(1, metrics.TotalMessagesProcessed);
            Assert.Equal(0, metrics.TotalSuccesses);
            Assert.True(File.Exists(Path.Combine(root, "data", "loft", "metrics.db")));
            var log = Path.Combine(root, "logs", LogFileNaming.GetLogFileName("belrorex-loft", DateOnly.FromDateTime(DateTime.Today)));
            Assert.Contains($"Health endpoint started on port {port}", await File.ReadAllTextAsync(log));
        }
        finally
        {
            await host.StopAsync();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Sources_listed_at_the_key_indent_with_a_comment_between_are_all_read()
    {
        var config = Path.GetTempFileName();
        File.WriteAllText(config, """
            loft:
              sources:
              - name: adt-inbox
            # the lab feed follows
                type: file_watcher
                path: /tmp
              - name: lab-inbox
                type: file_watcher
                path: /tmp
            """);
        try
        {
            var sources = YamlConfigurationProvider.Load(config, optional: false).Sources.Sources;
            Assert.Equal(["adt-inbox", "lab-inbox"], sources.Select(s => s.Name));
        }
        finally
        {
            File.Delete(config);
        }
    }
}
