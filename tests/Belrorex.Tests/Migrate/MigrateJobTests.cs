using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Npgsql;
using Belrorex.Tests.Bridge;
using Belrorex.Tests.Flock;
using Xunit;

namespace Belrorex.Tests.Migrate;

/// <summary>
/// Migrate's routes through the started Bridge (J37 views and connection test, J38 exports, J39 the analyst) over the
/// Centricity views of centricity-views.sql in a schema of their own.
/// </summary>
[Collection(PostgresCollection.Name)]
public class MigrateJobTests : IAsyncLifetime
{
    private readonly string _schema = "migrate_job_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _output = Path.Combine(Path.GetTempPath(), "belrorex-migrate-job-" + Guid.NewGuid().ToString("N"));
    private static string? Postgres => Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable);
    private string Source => $"{Postgres};Search Path={_schema}";

    public async Task InitializeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Postgres))
            await ExecuteAsync($"CREATE SCHEMA {_schema}; SET search_path TO {_schema};\n" + File.ReadAllText(Path.Combine(Path.GetDirectoryName(ThisFile())!, "centricity-views.sql")));
    }

    public async Task DisposeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Postgres))
            await ExecuteAsync($"DROP SCHEMA IF EXISTS {_schema} CASCADE");
        if (Directory.Exists(_output))
            Directory.Delete(_output, recursive: true);
    }

    [PostgresFact]
    public async Task Views_are_listed_and_the_connection_test_reaches_the_source_but_not_a_wrong_host()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var views = await DataAsync(await client.GetAsync("/api/migrate/views"));
        var reached = await DataAsync(await client.PostAsJsonAsync("/api/migrate/connections/test", new { source = Source }));
        var missed = await DataAsync(await client.PostAsJsonAsync("/api/migrate/connections/test", new { source = "Host=no-such-host.invalid;Database=ehr;Username=u;Password=p;Timeout=3" }));

        Assert.Equal(["Patient", "Encounter", "Observation", "Condition", "MedicationRequest", "Procedure"], views.EnumerateArray().Select(view => view.GetProperty("name").GetString()));
        Assert.Equal(["Procedure"], views.EnumerateArray().Where(view => view.GetProperty("polymorphic").GetBoolean()).Select(view => view.GetProperty("name").GetString()));
        Assert.Equal(("postgres", true), (reached.GetProperty("kind").GetString(), reached.GetProperty("reachable").GetBoolean()));
        Assert.False(missed.GetProperty("reachable").GetBoolean());
        Assert.False(string.IsNullOrEmpty(missed.GetProperty("error").GetString()));
    }

    [PostgresFact]
    public async Task Exports_write_ndjson_manifest_and_reconciliation_deidentify_and_resume_after_a_cancel()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var plain = await FinishedAsync(client, await StartAsync(client, "plain", ["Patient", "Encounter"], deidentify: false, resume: false));
        Assert.Equal("CompletedWithFailures", plain.GetProperty("state").GetString());
        var reconciliation = plain.GetProperty("outcome").GetProperty("result").GetProperty("reconciliation");
        Assert.Equal((3, 2, 1), (reconciliation.GetProperty("perResource").GetProperty("Patient").GetProperty("rowsRead").GetInt32(), reconciliation.GetProperty("perResource").GetProperty("Patient").GetProperty("resourcesEmitted").GetInt32(), reconciliation.GetProperty("perResource").GetProperty("Patient").GetProperty("failures").GetInt32()));
        Assert.Equal("3", reconciliation.GetProperty("failures")[0].GetProperty("rowKey").GetString());
        Assert.Equal(["1", "2"], File.ReadAllLines(Path.Combine(_output, "plain", "Patient.ndjson")).Select(line => JsonDocument.Parse(line).RootElement.GetProperty("id").GetString()));
        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(_output, "plain", "manifest.json"))))
            Assert.Equal(["Encounter:2", "Patient:2"], manifest.RootElement.GetProperty("output").EnumerateArray().Select(output => $"{output.GetProperty("type").GetString()}:{output.GetProperty("count").GetInt64()}").Order());
        using (var written = JsonDocument.Parse(File.ReadAllText(Path.Combine(_output, "plain", "reconciliation.json"))))
            Assert.Equal(plain.GetProperty("runId").GetString(), written.RootElement.GetProperty("ExportRunId").GetString());

        var deidentified = await FinishedAsync(client, await StartAsync(client, "deid", ["Patient"], deidentify: true, resume: false));
        Assert.True(deidentified.GetProperty("outcome").GetProperty("result").GetProperty("reconciliation").GetProperty("deidentified").GetBoolean());
        var patients = File.ReadAllText(Path.Combine(_output, "deid", "Patient.ndjson"));
        Assert.DoesNotContain("Lovelace", patients);
        Assert.DoesNotContain("MRN-1", patients);

        // A slow patient view (60 rows, 30 ms each) keeps the next run going long enough to be cancelled.
        await ExecuteAsync($"""
            SET search_path TO {_schema};
            CREATE OR REPLACE VIEW FHIR_PATIENTVIEW AS SELECT g::text PID, g::text PATIENTID, 'MRN-' || g MEDRECNO, 'Family' || g LASTNAME, 'Given' FIRSTNAME,
                NULL::text MIDDLENAME, NULL::text SUFFIX, DATE '1980-01-01' BIRTHDATE, 'F' SEX, NULL::text EMAIL, NULL::text ADDRESS1, NULL::text ADDRESS2,
                NULL::text CITY, NULL::text STATE, NULL::text ZIP, NULL::text COUNTRY, NULL::text RACE, NULL::text ETHNICITY, NULL::text LANGCODE, 0 SENSITIVECHART
            FROM generate_series(1, 60) g CROSS JOIN LATERAL pg_sleep(0.03 + g * 0);
            """);
        var slow = await StartAsync(client, "slow", ["Patient"], deidentify: false, resume: false);
        for (var waited = 0; waited < 100 && !File.Exists(Path.Combine(_output, "slow", ".checkpoint.json")); waited++)
            await Task.Delay(20);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/migrate/exports/{slow}/cancel", null)).StatusCode);
        var cancelled = await FinishedAsync(client, slow);
        Assert.Equal("Cancelled", cancelled.GetProperty("state").GetString());
        var inspection = await DataAsync(await client.PostAsJsonAsync("/api/migrate/checkpoints/inspect", new { outputDirectory = Path.Combine(_output, "slow") }));
        Assert.True(inspection.GetProperty("exists").GetBoolean());

        var resumed = await FinishedAsync(client, await StartAsync(client, "slow", ["Patient"], deidentify: false, resume: true));
        Assert.Equal("Completed", resumed.GetProperty("state").GetString());
        Assert.Equal(slow, resumed.GetProperty("outcome").GetProperty("result").GetProperty("reconciliation").GetProperty("exportRunId").GetString());
        Assert.True(resumed.GetProperty("outcome").GetProperty("result").GetProperty("reconciliation").GetProperty("checkpoint").GetProperty("resumed").GetBoolean());
        Assert.Equal(60, File.ReadAllLines(Path.Combine(_output, "slow", "Patient.ndjson")).Length);
    }

    [PostgresFact]
    public async Task The_analyst_assesses_the_source_from_a_sample_and_the_ai_provider_adds_the_narrative()
    {
        const int port = 5182;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port);
        using var bridge = new BridgeFactory();
        var client = bridge.WithWebHostBuilder(builder => builder.UseSetting("AI:Providers:stub:Endpoint", $"http://127.0.0.1:{port}")).CreateClient();

        var assessment = await DataAsync(await client.PostAsJsonAsync("/api/migrate/analyst/assess", new { source = Source, resources = new[] { "Patient", "Encounter" }, rowsPerResource = 5 }));

        var facts = assessment.GetProperty("machine").GetProperty("facts");
        Assert.Equal("centricity", facts.GetProperty("adapter").GetString());
        Assert.Equal(["Patient:3:2:1", "Encounter:2:2:0"], facts.GetProperty("resources").EnumerateArray().Select(resource =>
            $"{resource.GetProperty("resource").GetString()}:{resource.GetProperty("rowsSampled").GetInt32()}:{resource.GetProperty("converted").GetInt32()}:{resource.GetProperty("failed").GetInt32()}"));
        var narrative = assessment.GetProperty("machine").GetProperty("narrative");
        Assert.True(narrative.GetProperty("aiEnriched").GetBoolean());
        Assert.Equal("stub", narrative.GetProperty("provider").GetString());
    }

    private async Task<string> StartAsync(HttpClient client, string folder, string[] resources, bool deidentify, bool resume)
    {
        var response = await client.PostAsJsonAsync("/api/migrate/exports", new
        {
            source = Source,
            outputDirectory = Path.Combine(_output, folder),
            resources,
            batchSize = 100,
            deidentify,
            deidentificationSalt = deidentify ? "job-test-salt" : null,
            resume,
        });
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        return (await DataAsync(response)).GetProperty("runId").GetString()!;
    }

    private static async Task<JsonElement> FinishedAsync(HttpClient client, string runId)
    {
        for (var waited = 0; waited < 600; waited++)
        {
            var snapshot = await DataAsync(await client.GetAsync($"/api/migrate/exports/{runId}"));
            if (snapshot.GetProperty("isTerminal").GetBoolean())
                return snapshot;
            await Task.Delay(50);
        }

        throw new TimeoutException($"Migration run {runId} did not finish.");
    }

    private static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("data");
    }

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Postgres);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    private static string ThisFile([CallerFilePath] string path = "") => path;
}
