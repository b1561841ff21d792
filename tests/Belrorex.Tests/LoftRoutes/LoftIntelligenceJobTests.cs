using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Loft.Intelligence;
using Belrorex.Tests.Bridge;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Belrorex.Tests.LoftRoutes;

/// <summary>The Loft intelligence routes of issue 14 (J50-J60), through the started Bridge.</summary>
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
}
