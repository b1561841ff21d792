using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Metrics;
using Belrorex.Tests.Bridge;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.LoftRoutes;

/// <summary>The Loft intelligence routes (J50-J60), through the started Bridge.</summary>
public class LoftIntelligenceJobTests
{
    [Fact]
    public async Task J50_analytics_time_series_top_n_csv_and_reports_read_the_hourly_summary()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var hour = DateTime.UtcNow.AddHours(-2).ToString("yyyy-MM-dd HH:00");
        using (var command = bridge.Services.GetRequiredService<SqliteConnection>().CreateCommand())
        {
            command.CommandText = "INSERT INTO analytics_hourly_summary VALUES " +
                $"('11111111-1111-1111-1111-111111111111', '{hour}', 40, 30, 10, 0, 5.0, 40)," +
                $"('22222222-2222-2222-2222-222222222222', '{hour}', 20, 17, 3, 0, 5.0, 20)";
            command.ExecuteNonQuery();
        }

        using var series = JsonDocument.Parse(await client.GetStringAsync("/api/loft/analytics/timeseries"));
        using var top = JsonDocument.Parse(await client.GetStringAsync("/api/loft/analytics/topn"));
        var csv = await client.GetStringAsync("/api/loft/analytics/export/csv");
        var scheduled = await client.PostAsJsonAsync("/api/loft/analytics/reports/schedule",
            new { name = "daily", cronExpression = "0 6 * * *", template = "interface-health", lookbackHours = 24 });
        var id = JsonDocument.Parse(await scheduled.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetString();
        var generated = await client.PostAsJsonAsync("/api/loft/analytics/reports/generate", new { scheduleId = id });

        Assert.Equal(60, series.RootElement.GetProperty("data").GetProperty("dataPoints")[0].GetProperty("value").GetDouble());
        var items = top.RootElement.GetProperty("data").GetProperty("items");
        Assert.Equal("11111111-1111-1111-1111-111111111111", items[0].GetProperty("interfaceId").GetString());
        Assert.Equal(10, items[0].GetProperty("value").GetDouble());
        Assert.Contains(",60", csv);
        Assert.Equal(HttpStatusCode.Created, scheduled.StatusCode);
        Assert.Equal(HttpStatusCode.OK, generated.StatusCode);
    }

    [Fact]
    public async Task J51_compliance_report_is_generated_listed_and_downloaded_as_html()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var created = await client.PostAsJsonAsync("/api/loft/reports/generate", new { period = "2026-11" });
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetString();
        using var list = JsonDocument.Parse(await client.GetStringAsync("/api/loft/reports/compliance"));
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/loft/reports/compliance/{id}");
        request.Headers.Accept.ParseAdd("text/html");
        var download = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var entry = list.RootElement.GetProperty("data")[0];
        Assert.Equal(id, entry.GetProperty("id").GetString());
        Assert.Equal("2026-11", entry.GetProperty("period").GetString());
        Assert.Equal("text/html", download.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<html", await download.Content.ReadAsStringAsync());
    }
    [Fact]
    public async Task J52_correlation_routes_without_postgres_answer_from_the_fallback_engine()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var trace = JsonDocument.Parse(await client.GetStringAsync("/api/loft/traces?patient_id=P-77"));
        using var gaps = JsonDocument.Parse(await client.GetStringAsync("/api/loft/gaps?patient_id=P-77"));
        var latency = await client.GetAsync("/api/loft/latency");
        using var sequences = JsonDocument.Parse(await client.GetStringAsync("/api/loft/sequences"));

        Assert.Equal("P-77", trace.RootElement.GetProperty("data").GetProperty("patientId").GetString());
        Assert.Equal(0, gaps.RootElement.GetProperty("data").GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, latency.StatusCode);
        var admission = sequences.RootElement.GetProperty("data")[0];
        Assert.Equal("Admission", admission.GetProperty("name").GetString());
        Assert.Equal("ORM^O01", admission.GetProperty("steps")[1].GetProperty("messageType").GetString());
    }
    [Fact]
    public async Task J53_baseline_refresh_learns_from_the_named_interface_hours_only()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var store = (SqliteLoftMetricsStore)bridge.Services.GetRequiredService<ILoftMetricsStore>();
        for (var hour = 1; hour <= 48; hour++)
        {
            store.InsertHourlyMetricWithInterface(DateTime.UtcNow.AddHours(-hour), "adt-in", 100, 0, 100);
            store.InsertHourlyMetricWithInterface(DateTime.UtcNow.AddHours(-hour), "lab-in", 10, 0, 10);
        }

        using var refreshed = JsonDocument.Parse(await (await client.PostAsync("/api/loft/baselines/adt-in/refresh", null)).Content.ReadAsStringAsync());

        Assert.Equal(48, refreshed.RootElement.GetProperty("data").GetProperty("dataPointCount").GetInt32());
    }

    [Fact]
    public async Task J53_recorded_deviation_is_listed_detailed_suppressed_and_gets_a_remediation()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var (_, fingerprint) = await bridge.Services.GetRequiredService<IFingerprintService>().RecordDeviationAsync(
            new ClassifiedDeviation
            {
                InterfaceId = "adt-in", Type = DeviationType.FieldFormatChange, FieldPath = "PID-7",
                Severity = DeviationSeverity.Warning, Description = "PID-7 date format changed",
                ExpectedPattern = "YYYYMMDD", ObservedPattern = "YYYY-MM-DD"
            }, "adt-in");
        var key = fingerprint.FingerprintKey;

        using var list = JsonDocument.Parse(await client.GetStringAsync("/api/loft/deviations?interfaceId=adt-in"));
        using var detail = JsonDocument.Parse(await client.GetStringAsync($"/api/loft/deviations/{key}"));
        var remediation = await client.PostAsJsonAsync("/api/loft/remediations/generate", new { fingerprintKey = key });
        var suppressed = await client.PostAsync($"/api/loft/deviations/{key}/suppress", null);
        using var afterSuppress = JsonDocument.Parse(await client.GetStringAsync($"/api/loft/deviations/{key}"));
        var baseline = await client.GetAsync("/api/loft/baselines/adt-in");

        Assert.Equal(1, list.RootElement.GetProperty("data").GetProperty("totalCount").GetInt32());
        Assert.Equal("YYYY-MM-DD", detail.RootElement.GetProperty("data").GetProperty("observedPattern").GetString());
        Assert.Equal(HttpStatusCode.OK, remediation.StatusCode);
        Assert.Equal(HttpStatusCode.OK, suppressed.StatusCode);
        Assert.Equal("Suppressed", afterSuppress.RootElement.GetProperty("data").GetProperty("fingerprint").GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, baseline.StatusCode);
    }
    [Fact]
    public async Task J54_network_throughput_reads_hourly_metrics_and_gated_views_need_the_intelligence_capability()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var hour = DateTime.UtcNow.AddHours(-3).ToString("yyyy-MM-dd HH:00");
        using (var command = bridge.Services.GetRequiredService<SqliteConnection>().CreateCommand())
        {
            command.CommandText = $"INSERT INTO loft_hourly_metrics VALUES ('{hour}', 'lab-out', 50, 5, 45)";
            command.ExecuteNonQuery();
        }

        using var throughput = JsonDocument.Parse(await client.GetStringAsync("/api/loft/network/throughput"));
        var mix = await client.GetAsync("/api/loft/network/message-mix");

        var lab = throughput.RootElement.GetProperty("data").GetProperty("interfaces")[0];
        Assert.Equal("lab-out", lab.GetProperty("interfaceId").GetString());
        Assert.Equal(50, lab.GetProperty("totalMessages").GetInt32());
        Assert.Equal(10, lab.GetProperty("errorRatePercent").GetDouble());
        Assert.Equal(HttpStatusCode.PaymentRequired, mix.StatusCode);
    }

    [Fact]
    public async Task J55_intelligence_status_is_off_by_default_and_export_writes_the_file()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var path = Path.Combine(bridge.DataPath, "telemetry-export.gz");

        using var status = JsonDocument.Parse(await client.GetStringAsync("/api/loft/intelligence/status"));
        var export = await client.PostAsJsonAsync("/api/loft/intelligence/export", new { outputPath = path });
        using var exported = JsonDocument.Parse(await export.Content.ReadAsStringAsync());

        Assert.False(status.RootElement.GetProperty("data").GetProperty("enabled").GetBoolean());
        Assert.Equal("off", status.RootElement.GetProperty("data").GetProperty("consentLevel").GetString());
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Equal(0, exported.RootElement.GetProperty("data").GetProperty("recordsExported").GetInt32());
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task J56_approving_a_healing_rule_that_does_not_exist_is_refused()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var rules = JsonDocument.Parse(await client.GetStringAsync("/api/loft/healing/rules"));
        var approve = await client.PostAsJsonAsync("/api/loft/healing/rules/no-such-rule/approve", new { approvedBy = "ana" });

        Assert.Equal(0, rules.RootElement.GetProperty("data").GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, approve.StatusCode);
        Assert.Contains("RULE_NOT_FOUND", await approve.Content.ReadAsStringAsync());
    }
    [Fact]
    public async Task J56_a_proposed_healing_rule_is_approved_once_and_another_is_rejected()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var services = bridge.Services;
        var (_, fingerprint) = await services.GetRequiredService<IFingerprintService>().RecordDeviationAsync(
            new ClassifiedDeviation
            {
                InterfaceId = "adt-in", Type = DeviationType.FieldFormatChange, FieldPath = "PID.7",
                Severity = DeviationSeverity.Warning, Description = "PID-7 date format changed",
                ExpectedPattern = "YYYYMMDD", ObservedPattern = "YYYY-MM-DD"
            }, "adt-in");
        var ids = new List<string>();
        for (var i = 0; i < 2; i++) // what a remediation proposes: a rule, stored and queued for review
        {
            var rule = (await services.GetRequiredService<Belrorex.Loft.Healing.IHealingRuleEngine>().GenerateRuleAsync(fingerprint,
                new RemediationResult { RemediationId = "r", FingerprintKey = fingerprint.FingerprintKey, InterfaceId = "adt-in",
                    Explanation = "date format", LikelyRootCause = "upgrade", RecommendedSteps = [],
                    Hl7SpecReferences = [], Confidence = 0.9, AiEnriched = false, GeneratedAt = DateTime.UtcNow }))!;
            await services.GetRequiredService<Belrorex.Loft.Healing.IHealingReviewRepository>().SaveRuleAsync(rule);
            await services.GetRequiredService<Belrorex.Loft.Healing.IReviewQueue>().EnqueueAsync(new Belrorex.Loft.Healing.Models.ReviewQueueEntry
            {
                Id = $"q{i}", RuleId = rule.Id, InterfaceId = "adt-in", Severity = "Warning",
                DeviationSummary = "PID-7 date format changed", RuleType = rule.RuleType, CreatedAt = DateTime.UtcNow
            });
            ids.Add(rule.Id);
        }

        using var listed = JsonDocument.Parse(await client.GetStringAsync("/api/loft/healing/rules"));
        var approved = await client.PostAsJsonAsync($"/api/loft/healing/rules/{ids[0]}/approve", new { approvedBy = "ana" });
        var again = await client.PostAsJsonAsync($"/api/loft/healing/rules/{ids[0]}/approve", new { approvedBy = "ana" });
        var rejected = await client.PostAsJsonAsync($"/api/loft/healing/rules/{ids[1]}/reject", new { rejectedBy = "ana", reason = "wrong field" });

        Assert.Equal(2, listed.RootElement.GetProperty("data").GetArrayLength());
        Assert.Equal("FormatNormalization", listed.RootElement.GetProperty("data")[0].GetProperty("ruleType").GetString());
        Assert.Equal("Approved", JsonDocument.Parse(await approved.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("state").GetString());
        Assert.Contains("INVALID_STATE", await again.Content.ReadAsStringAsync());
        Assert.Equal("Retired", JsonDocument.Parse(await rejected.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("state").GetString());
    }

    [Fact]
    public async Task J57_commission_drift_lists_none_and_an_unknown_commission_is_not_found()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var all = JsonDocument.Parse(await client.GetStringAsync("/api/loft/commissions/drift"));
        var unknown = await client.GetAsync("/api/loft/commissions/c-404/drift");

        Assert.Equal(0, all.RootElement.GetProperty("data").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("c-404", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J58_channel_recognition_summarises_no_channels_and_reports_an_unobserved_one()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var summary = JsonDocument.Parse(await client.GetStringAsync("/api/v1/loft/channels/recognition"));
        var unobserved = await client.GetAsync("/api/v1/loft/channels/lab-out/recognition");
        using var channel = JsonDocument.Parse(await unobserved.Content.ReadAsStringAsync());

        Assert.Equal(0, summary.RootElement.GetProperty("total").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, unobserved.StatusCode);
        Assert.Equal("lab-out", channel.RootElement.GetProperty("interfaceId").GetString());
        Assert.Equal("no_observations", channel.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task J58_messages_dropped_into_an_interface_folder_are_observed_as_an_hl7v2_channel()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var folder = Directory.CreateDirectory(Path.Combine(bridge.DataPath, "adt")).FullName;
        var created = await client.PostAsJsonAsync("/api/loft/interfaces", new { name = "adt", directoryPath = folder });
        var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetString();
        await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });

        JsonElement summary = default;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (attempt % 10 == 0) // the watcher picks the interface up on its next 5 s round
                await File.WriteAllTextAsync(Path.Combine(folder, $"a{attempt}.hl7"),
                    "MSH|^~\\&|A|B|C|D|20261201080000||ADT^A01|C1|P|2.5\rEVN|A01|20261201080000\rPID|1||P-58^^^H^MR||Roe^Ann\rPV1|1|I\r");
            await Task.Delay(500);
            using var body = JsonDocument.Parse(await client.GetStringAsync("/api/v1/loft/channels/recognition"));
            summary = body.RootElement.Clone();
            if (summary.GetProperty("total").GetInt32() > 0) break;
        }
        var channel = summary.GetProperty("channels")[0];
        using var detail = JsonDocument.Parse(await client.GetStringAsync(
            $"/api/v1/loft/channels/{channel.GetProperty("interfaceId").GetString()}/recognition"));

        Assert.Equal(1, summary.GetProperty("learning").GetInt32());
        Assert.Equal("HL7v2", channel.GetProperty("detectedStandard").GetString());
        Assert.True(channel.GetProperty("messagesObserved").GetInt32() >= 1);
        Assert.Equal("HL7v2", detail.RootElement.GetProperty("detectedStandard").GetString());
    }

    [Fact]
    public async Task J60_local_binding_is_bound_resolved_against_the_artifact_digest_and_unbound()
    {
        using var factory = new BridgeFactory();
        using var bridge = factory.WithWebHostBuilder(b => b.UseSetting("BELROREX_INVESTIGATION_LOCAL_BINDINGS_ENABLED", "true"));
        var client = bridge.CreateClient();
        var artifact = Path.Combine(factory.DataPath, "raw.hl7");
        await File.WriteAllTextAsync(artifact, "MSH|^~\\&|LAB|H|EHR|H|20260101||ORU^R01|1|P|2.5");
        var digest = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(artifact)));
        var bundle = "sha256:" + new string('a', 64);
        const string handle = "0123456789abcdef0123456789abcdef";

        var bound = await client.PutAsJsonAsync($"/api/investigations/local-bindings/{handle}", new
        {
            bundleId = bundle, safeLabel = "Lab feed", environmentLabel = "test", endpoint = "mllp://127.0.0.1:2575",
            credentialReference = "vault:lab", rawArtifactPath = artifact, rawArtifactDigest = digest, ttlMinutes = 30
        });
        var resolved = await client.PostAsJsonAsync($"/api/investigations/local-bindings/{handle}/resolve",
            new { bundleId = bundle, safeLabel = "Lab feed" });
        using var resolvedBody = JsonDocument.Parse(await resolved.Content.ReadAsStringAsync());
        using var unbound = JsonDocument.Parse(await (await client.DeleteAsync($"/api/investigations/local-bindings/{handle}")).Content.ReadAsStringAsync());
        var afterUnbind = await client.PostAsJsonAsync($"/api/investigations/local-bindings/{handle}/resolve",
            new { bundleId = bundle, safeLabel = "Lab feed" });

        Assert.Equal(HttpStatusCode.OK, bound.StatusCode);
        Assert.Equal(HttpStatusCode.OK, resolved.StatusCode);
        Assert.Equal("mllp://127.0.0.1:2575", resolvedBody.RootElement.GetProperty("data").GetProperty("endpoint").GetString());
        Assert.False(unbound.RootElement.GetProperty("data").GetProperty("bound").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, afterUnbind.StatusCode);
    }
    [Fact]
    public async Task J59_triage_is_enriched_by_the_ai_provider_stand_in()
    {
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), 5231);
        using var factory = new BridgeFactory();
        using var bridge = factory.WithWebHostBuilder(b => b.UseSetting("AI:Providers:stub:Endpoint", "http://127.0.0.1:5231"));
        var triage = await bridge.CreateClient().PostAsJsonAsync("/api/loft/triage", new
        {
            messageContent = "MSH|^~\\&|LAB|H|EHR|H|20260101||ORU^R01|1|P|2.5",
            validationErrors = new[] { new { location = "PID-7", severity = "Error", message = "PID-7 invalid" } }
        });
        using var body = JsonDocument.Parse(await triage.Content.ReadAsStringAsync());
        using var narrated = JsonDocument.Parse(await (await bridge.CreateClient().PostAsJsonAsync("/api/ai/triage/narrate",
            new { findingMessage = "PID-7 invalid", proceduralFix = "Send PID-7 as YYYYMMDD" })).Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, triage.StatusCode);
        var data = body.RootElement.GetProperty("data");
        Assert.True(data.GetProperty("aiEnriched").GetBoolean());
        Assert.Contains("PID-7", data.GetProperty("rootCause").GetString());
        Assert.Equal("stub", data.GetProperty("tokenUsage").GetProperty("provider").GetString());
        Assert.Equal("stub", narrated.RootElement.GetProperty("data").GetProperty("providerId").GetString());
    }
}

/// <summary>The Loft intelligence routes that run on PostgreSQL (<c>ConnectionStrings:loft</c>).</summary>
[Collection(Belrorex.Tests.Flock.PostgresCollection.Name)]
public class LoftIntelligencePostgresJobTests
{
    [Belrorex.Tests.Flock.PostgresFact]
    public async Task J52_a_patient_sent_through_two_interfaces_is_traced_on_the_postgres_correlation_engine()
    {
        var postgres = Environment.GetEnvironmentVariable(Belrorex.Tests.Flock.PostgresFactAttribute.Variable)!;
        var schema = "loft_trace_" + Guid.NewGuid().ToString("N")[..8];
        await using (var admin = Npgsql.NpgsqlDataSource.Create(postgres))
            await admin.CreateCommand($"CREATE SCHEMA {schema}").ExecuteNonQueryAsync();
        try
        {
            using var factory = new BridgeFactory();
            using var bridge = factory.WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:loft", $"{postgres};Search Path={schema}"));
            var client = bridge.CreateClient();
            var folders = new[] { "adt", "orm" }.Select(name => Directory.CreateDirectory(Path.Combine(factory.DataPath, name)).FullName).ToArray();
            foreach (var folder in folders)
            {
                var created = await client.PostAsJsonAsync("/api/loft/interfaces", new { name = Path.GetFileName(folder), directoryPath = folder });
                var id = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetString();
                await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });
            }

            JsonElement trace = default;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (attempt % 10 == 0) // the watcher picks the interfaces up on its next 5 s round
                {
                    await File.WriteAllTextAsync(Path.Combine(folders[0], $"a{attempt}.hl7"),
                        "MSH|^~\\&|A|B|C|D|20261201080000||ADT^A01|C1|P|2.5\rEVN|A01|20261201080000\rPID|1||P-52^^^H^MR||Roe^Ann||19700101|F\rPV1|1|I\r");
                    await File.WriteAllTextAsync(Path.Combine(folders[1], $"o{attempt}.hl7"),
                        "MSH|^~\\&|A|B|C|D|20261201081000||ORM^O01|C2|P|2.5\rPID|1||P-52^^^H^MR||Roe^Ann\rORC|NW|ORD-1\rOBR|1|ORD-1||CBC\r");
                }
                await Task.Delay(500);
                using var body = JsonDocument.Parse(await client.GetStringAsync("/api/loft/traces?patient_id=P-52"));
                trace = body.RootElement.GetProperty("data").Clone();
                if (trace.GetProperty("events").GetArrayLength() >= 2) break;
            }
            using var gaps = JsonDocument.Parse(await client.GetStringAsync("/api/loft/gaps?patient_id=P-52&sequence=Lab"));
            var latency = await client.GetAsync($"/api/loft/latency?from_interface=adt&to_interface=orm");

            var types = trace.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("messageType").GetString()).ToList();
            Assert.Contains("ADT^A01", types);
            Assert.Contains("ORM^O01", types);
            Assert.Equal("ORU^R01", gaps.RootElement.GetProperty("data")[0].GetProperty("expectedStep").GetString());
            Assert.Equal(HttpStatusCode.OK, latency.StatusCode);
        }
        finally
        {
            await using var admin = Npgsql.NpgsqlDataSource.Create(postgres);
            await admin.CreateCommand($"DROP SCHEMA IF EXISTS {schema} CASCADE").ExecuteNonQueryAsync();
        }
    }
}
