using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Belrorex.Tests.LoftRoutes;

/// <summary>The Loft routes under /api/loft, through the started Bridge.</summary>
public class LoftRoutesJobTests
{
    private const string ValidAdt =
        "MSH|^~\\&|A|B|C|D|20240101120000||ADT^A01^ADT_A01|M1|P|2.5\rEVN|A01|20240101120000\rPID|1||123^^^H^MR||Doe^John||19800101|M\rPV1|1|I\r";

    internal const string AdtMissingSegments =
        "MSH|^~\\&|A|B|C|D|20240101120000||ADT^A01|M2|P|2.5\rPID|1||123^^^H^MR||Doe^John\r";

    [Fact]
    public async Task Interfaces_watch_their_folder_once_enabled_and_count_valid_and_invalid_messages()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var watched = Directory.CreateTempSubdirectory("loft-if-a-").FullName;
        var other = Directory.CreateTempSubdirectory("loft-if-b-").FullName;
        try
        {
            var nameless = await client.PostAsJsonAsync("/api/loft/interfaces", new { directoryPath = other });
            Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);

            var id = await CreateInterfaceAsync(client, "A", watched);
            await CreateInterfaceAsync(client, "B", other);
            var enabled = await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });
            Assert.Equal("active", (await DataAsync(enabled)).GetProperty("status").GetString());

            await File.WriteAllTextAsync(Path.Combine(other, "ignored.hl7"), ValidAdt);
            JsonElement metrics = default;
            for (var i = 0; i < 60; i++)
            {
                if (i % 10 == 0)
                {
                    // The watcher picks the interface up on its next 5 s round; drop the files again until it has.
                    await File.WriteAllTextAsync(Path.Combine(watched, $"good{i}.hl7"), ValidAdt);
                    await File.WriteAllTextAsync(Path.Combine(watched, $"bad{i}.hl7"), AdtMissingSegments);
                }
                await Task.Delay(500);
                metrics = await DataAsync(await client.GetAsync($"/api/loft/interfaces/{id}/metrics"));
                if (metrics.GetProperty("totalMessagesProcessed").GetInt32() >= 2)
                    break;
            }

            Assert.Equal(2, metrics.GetProperty("totalMessagesProcessed").GetInt32());
            Assert.Equal(1, metrics.GetProperty("totalSuccesses").GetInt32());
            Assert.Equal(2, metrics.GetProperty("totalErrors").GetInt32()); // EVN and PV1 missing
            Assert.Equal(2, metrics.GetProperty("hourlyBreakdown")[0].GetProperty("messagesProcessed").GetInt32());
        }
        finally
        {
            Directory.Delete(watched, recursive: true);
            Directory.Delete(other, recursive: true);
        }
    }

    [Fact]
    public async Task Status_and_report_summarise_the_interfaces_and_counters_since_start()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-status-").FullName;
        try
        {
            await CreateInterfaceAsync(client, "Stopped", folder);

            var status = await DataAsync(await client.GetAsync("/api/loft/status"));
            Assert.Equal("healthy", status.GetProperty("overallStatus").GetString());
            Assert.Equal(0, status.GetProperty("activeInterfaces").GetInt32());
            Assert.Equal(1, status.GetProperty("stoppedInterfaces").GetInt32());

            using var report = JsonDocument.Parse((await DataAsync(await client.GetAsync("/api/loft/report"))).GetString()!);
            var summary = report.RootElement.GetProperty("summary");
            Assert.Equal(0, summary.GetProperty("totalProcessed").GetInt32());
            Assert.InRange(summary.GetProperty("uptimeSeconds").GetDouble(), 0, 600); // counted from the store's start
            var text = (await DataAsync(await client.GetAsync("/api/loft/report?format=text"))).GetString()!;
            Assert.Contains("Total processed : 0", text);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Alert_cases_from_a_watched_invalid_message_move_through_acknowledge_assign_note_resolve_and_bulk()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-alerts-").FullName;
        try
        {
            var id = await CreateInterfaceAsync(client, "A", folder);
            await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });
            await Task.Delay(TimeSpan.FromSeconds(6)); // the watcher's 5 s round
            await File.WriteAllTextAsync(Path.Combine(folder, "bad.hl7"), AdtMissingSegments);
            JsonElement items = default;
            for (var i = 0; i < 40 && (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() < 2); i++)
            {
                await Task.Delay(500);
                items = (await DataAsync(await client.GetAsync("/api/loft/alerts/workbench"))).GetProperty("items");
            }

            var legacy = await DataAsync(await client.GetAsync("/api/loft/alerts"));
            Assert.Equal(2, legacy[0].GetProperty("errorCount").GetInt32());
            var cases = items.EnumerateArray().Select(c => c.GetProperty("id").GetGuid()).ToList();
            var first = cases[0];

            var ack = await DataAsync(await client.PostAsJsonAsync($"/api/loft/alerts/{first}/acknowledge", new { expectedVersion = 1 }));
            Assert.Equal("local-operator", ack.GetProperty("acknowledgedBy").GetString());
            var assigned = await DataAsync(await client.PostAsJsonAsync($"/api/loft/alerts/{first}/assign", new { expectedVersion = 2, userId = "local-operator" }));
            Assert.Equal("local-operator", assigned.GetProperty("assignee").GetProperty("userId").GetString());
            var note = await DataAsync(await client.PostAsJsonAsync($"/api/loft/alerts/{first}/notes", new { expectedVersion = 3, body = "looked" }));
            Assert.Equal("looked", note.GetProperty("body").GetString());
            var stale = await client.PostAsJsonAsync($"/api/loft/alerts/{first}/resolve", new { expectedVersion = 3, resolutionCode = "falsePositive", note = "fine" });
            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
            var resolved = await DataAsync(await client.PostAsJsonAsync($"/api/loft/alerts/{first}/resolve", new { expectedVersion = 4, resolutionCode = "falsePositive", note = "fine" }));
            Assert.Equal("Resolved", resolved.GetProperty("status").GetString());
            Assert.Equal("FalsePositive", resolved.GetProperty("resolutionCode").GetString());

            var bulk = await DataAsync(await client.PostAsJsonAsync("/api/loft/alerts/bulk", new
            {
                action = "acknowledge",
                targets = cases.Skip(1).Select(c => new { id = c, expectedVersion = 1 }).ToList()
            }));
            Assert.Equal(cases.Count - 1, bulk.GetArrayLength());
            Assert.All(bulk.EnumerateArray(), r => Assert.Equal(2, r.GetProperty("version").GetInt64()));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Silence_windows_are_added_listed_as_active_and_removed_by_name()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var now = DateTime.UtcNow;

        var created = await client.PostAsJsonAsync("/api/loft/silences", new
        {
            name = "maint", startUtc = now.AddHours(-1), endUtc = now.AddHours(1), reason = "upgrade", affectedRules = new[] { "r1" }
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var listed = await DataAsync(await client.GetAsync("/api/loft/silences"));
        Assert.True(listed.EnumerateArray().Single(w => w.GetProperty("name").GetString() == "maint").GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/loft/silences/maint")).StatusCode);
        Assert.Equal(0, (await DataAsync(await client.GetAsync("/api/loft/silences"))).GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/loft/silences/maint")).StatusCode);
    }

    [Fact]
    public async Task Rules_are_created_replaced_by_name_kept_across_reload_and_deleted()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        await client.PostAsJsonAsync("/api/loft/rules", new { name = "r1", type = "error_rate", condition = "rate > 5" });
        var updated = await client.PostAsJsonAsync("/api/loft/rules", new { name = "r1", type = "error_rate", condition = "rate > 9", enabled = false });
        Assert.Equal(HttpStatusCode.Created, updated.StatusCode);

        var reload = await DataAsync(await client.PostAsync("/api/loft/rules/reload", null));
        var rule = await DataAsync(await client.GetAsync("/api/loft/rules/r1"));
        Assert.Equal("rate > 9", rule.GetProperty("condition").GetString());
        Assert.False(rule.GetProperty("enabled").GetBoolean());
        Assert.Equal((await DataAsync(await client.GetAsync("/api/loft/rules"))).GetArrayLength(), reload.GetProperty("count").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/loft/rules/r1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/loft/rules/r1")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_counts_the_interfaces_and_exports_csv_by_type()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-dash-").FullName;
        try
        {
            await CreateInterfaceAsync(client, "Dash", folder);

            var dashboard = await DataAsync(await client.GetAsync("/api/loft/dashboard"));
            Assert.Equal(1, dashboard.GetProperty("summary").GetProperty("totalInterfaces").GetInt32());
            Assert.Equal("messages_total", dashboard.GetProperty("throughputSeries").GetProperty("metric").GetString());

            var csv = await client.GetAsync("/api/loft/dashboard/export/csv?type=filtered");
            Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
            Assert.StartsWith("interface_id,interface_name,messages_total", await csv.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/loft/dashboard/export/csv?type=volume")).StatusCode);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Saved_alert_views_are_kept_per_workspace_for_its_members_updated_and_deleted()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        const string views = "/api/loft/workspaces/local/alert-views";

        var view = await DataAsync(await client.PostAsJsonAsync(views, new { name = "Open errors", status = "open", severity = "error" }));
        Assert.Equal("Open", view.GetProperty("query").GetProperty("statuses")[0].GetString());
        var id = view.GetProperty("id").GetGuid();
        var updated = await DataAsync(await client.PutAsJsonAsync($"{views}/{id}", new { name = "Criticals", severity = "critical", visibility = "shared" }));
        Assert.Equal("Shared", updated.GetProperty("visibility").GetString());
        Assert.Equal("critical", (await DataAsync(await client.GetAsync(views)))[0].GetProperty("query").GetProperty("severity").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"{views}?actorId=stranger")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{views}/{id}")).StatusCode);
        Assert.Equal(0, (await DataAsync(await client.GetAsync(views))).GetArrayLength());
    }

    [Fact]
    public async Task Alert_evidence_is_masked_until_revealed_and_the_reveal_is_recorded()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-evidence-").FullName;
        try
        {
            await WatchAsync(client, folder);
            await File.WriteAllTextAsync(Path.Combine(folder, "bad.hl7"), AdtMissingSegments);
            JsonElement items = default;
            for (var i = 0; i < 40 && (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0); i++)
            {
                await Task.Delay(500);
                items = (await DataAsync(await client.GetAsync("/api/loft/alerts/workbench"))).GetProperty("items");
            }
            var occurrence = items[0].GetProperty("latestOccurrenceId").GetGuid();

            var masked = await DataAsync(await client.GetAsync($"/api/loft/alert-occurrences/{occurrence}/evidence"));
            Assert.True(masked.GetProperty("isMasked").GetBoolean());
            Assert.DoesNotContain("Doe^John", masked.GetProperty("content").GetString());
            var revealed = await DataAsync(await client.PostAsJsonAsync($"/api/loft/alert-occurrences/{occurrence}/evidence/reveal", new { expectedVersion = 1 }));
            Assert.False(revealed.GetProperty("isMasked").GetBoolean());
            Assert.Contains("Doe^John", revealed.GetProperty("content").GetString());

            var activity = await DataAsync(await client.GetAsync($"/api/loft/alerts/{items[0].GetProperty("id").GetGuid()}/activity"));
            Assert.Contains(activity.EnumerateArray(), a => a.GetProperty("kind").GetString() == "evidence_revealed");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Partners_are_detected_once_per_sender_when_files_arrive_together_and_are_managed_by_id()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-partners-").FullName;
        var staging = Directory.CreateTempSubdirectory("loft-staging-").FullName;
        try
        {
            await WatchAsync(client, folder);
            await File.WriteAllTextAsync(Path.Combine(staging, "good.hl7"), ValidAdt);
            await File.WriteAllTextAsync(Path.Combine(staging, "bad.hl7"), AdtMissingSegments);
            File.Move(Path.Combine(staging, "good.hl7"), Path.Combine(folder, "good.hl7"));
            File.Move(Path.Combine(staging, "bad.hl7"), Path.Combine(folder, "bad.hl7"));
            JsonElement partners = default;
            for (var i = 0; i < 40 && (partners.ValueKind != JsonValueKind.Array
                     || partners.EnumerateArray().Sum(p => p.GetProperty("totalMessages").GetInt64()) < 2); i++)
            {
                await Task.Delay(500);
                partners = await DataAsync(await client.GetAsync("/api/loft/partners"));
            }

            var detected = Assert.Single(partners.EnumerateArray());
            Assert.Equal("A @ B", detected.GetProperty("name").GetString());
            var metrics = await DataAsync(await client.GetAsync($"/api/loft/partners/{detected.GetProperty("id").GetString()}/metrics"));
            Assert.Equal(2, metrics.GetProperty("totalMessages").GetInt64());
            Assert.Equal(1, metrics.GetProperty("totalErrors").GetInt64());

            var created = await client.PostAsJsonAsync("/api/loft/partners", new { name = "Lab", sendingApplication = "LAB" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (await DataAsync(created)).GetProperty("id").GetString();
            Assert.Equal("Lab", (await DataAsync(await client.GetAsync($"/api/loft/partners/{id}"))).GetProperty("name").GetString());
            Assert.Equal("Lab", (await DataAsync(await client.GetAsync("/api/loft/partners/Lab/scorecard"))).GetProperty("partnerId").GetString());
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/loft/partners/{id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/loft/partners/{id}")).StatusCode);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
            Directory.Delete(staging, recursive: true);
        }
    }

    [Fact]
    public async Task Source_configuration_is_read_from_the_data_folder_updated_there_and_reloaded()
    {
        using var bridge = new BridgeFactory();
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(bridge.DataPath, "loft")).FullName, "sources.yaml");
        await File.WriteAllTextAsync(file, "sources:\n  - name: lab-drop\n    type: file_watcher\n    path: /tmp\n    validation_mode: strict\n");
        var client = bridge.CreateClient();

        var configured = await DataAsync(await client.GetAsync("/api/loft/sources/config"));
        Assert.Equal("strict", Assert.Single(configured.EnumerateArray()).GetProperty("validationMode").GetString());
        var updated = await DataAsync(await client.PutAsJsonAsync("/api/loft/sources/lab-drop/config", new { validationMode = "compatibility", silenceThreshold = "30m" }));
        Assert.Equal("30m", updated.GetProperty("silenceThreshold").GetString());
        Assert.Contains("validation_mode: compatibility", await File.ReadAllTextAsync(file));
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/loft/sources/nope/config", new { })).StatusCode);

        Assert.Equal(1, (await DataAsync(await client.PostAsync("/api/loft/sources/reload", null))).GetProperty("count").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/loft/sources")).StatusCode);
    }

    /// <summary>Creates an enabled interface on the folder and waits out the watcher's 5 s round.</summary>
    internal static async Task WatchAsync(HttpClient client, string folder)
    {
        var id = await CreateInterfaceAsync(client, "Watched", folder);
        await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });
        await Task.Delay(TimeSpan.FromSeconds(6));
    }

    internal static async Task<string> CreateInterfaceAsync(HttpClient client, string name, string folder)
    {
        var response = await client.PostAsJsonAsync("/api/loft/interfaces", new { name, directoryPath = folder });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await DataAsync(response)).GetProperty("id").GetString()!;
    }

    internal static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("data").Clone();
    }
}

/// <summary>Live Loft monitoring (J6) over the /hubs/loft hub; its own class so its minute-long wait runs beside the others.</summary>
public class LoftHubJobTests
{
    [Fact]
    public async Task A_hub_client_receives_the_error_rate_alert_raised_by_bad_files_dropped_into_a_watched_folder()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateTempSubdirectory("loft-hub-").FullName;
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(bridge.Server.BaseAddress, "hubs/loft"), options =>
            {
                options.HttpMessageHandlerFactory = _ => bridge.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<JsonElement>("AlertReceived", alert => received.TrySetResult(alert));
        await hub.StartAsync();
        try
        {
            await LoftRoutesJobTests.WatchAsync(client, folder);
            for (var i = 0; i < 5; i++)
                await File.WriteAllTextAsync(Path.Combine(folder, $"bad{i}.hl7"), LoftRoutesJobTests.AdtMissingSegments);

            // The monitor checks the current hour's window once a minute.
            var alert = await received.Task.WaitAsync(TimeSpan.FromSeconds(150));
            Assert.Equal("error-rate", alert.GetProperty("messageType").GetString());
            Assert.Equal("Critical", alert.GetProperty("severity").GetString());
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
