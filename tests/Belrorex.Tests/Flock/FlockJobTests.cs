using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Npgsql;
using Xunit;

namespace Belrorex.Tests.Flock;

/// <summary>
/// The Flock routes (J34 connect/schema/learn, J35 generate, J36 seed, cleanup, compliance, config) through the started
/// Bridge against the PostgreSQL of <c>BELROREX_TEST_POSTGRES</c>, on two related tables in a schema of this test's own.
/// </summary>
[Collection(PostgresCollection.Name)]
public class FlockJobTests : IAsyncLifetime
{
    private readonly string _schema = "flock_job_" + Guid.NewGuid().ToString("N")[..8];
    private static string ConnectionString => Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)!;

    private string Ddl => $"""
        CREATE TABLE {_schema}.patients (id SERIAL PRIMARY KEY, mrn VARCHAR(20) NOT NULL UNIQUE, first_name TEXT NOT NULL,
                                         last_name TEXT NOT NULL, birth_date DATE NOT NULL, sex CHAR(1) NOT NULL);
        CREATE TABLE {_schema}.diagnoses (id SERIAL PRIMARY KEY, patient_id INT NOT NULL REFERENCES {_schema}.patients(id),
                                          icd10_code VARCHAR(10) NOT NULL, recorded_on DATE NOT NULL);
        """;

    public async Task InitializeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)))
            await ExecuteAsync($"CREATE SCHEMA {_schema}; {Ddl}");
    }

    public async Task DisposeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)))
            await ExecuteAsync($"DROP SCHEMA IF EXISTS {_schema} CASCADE");
    }

    [PostgresFact]
    public async Task J34_connect_reads_the_related_tables_learn_keeps_a_profile_in_the_data_folder_and_a_wrong_password_fails()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var refused = await client.PostAsJsonAsync("/api/flock/connect",
            new { connectionString = new NpgsqlConnectionStringBuilder(ConnectionString) { Password = "wrong" }.ConnectionString });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var error = (await Json(refused)).GetProperty("error");
        Assert.Equal("CONNECTION_ERROR", error.GetProperty("code").GetString());
        Assert.Contains("password authentication failed", error.GetProperty("message").GetString());

        var connected = await Json(await client.PostAsJsonAsync("/api/flock/connect", new { connectionString = ConnectionString }));
        var diagnoses = Table(connected.GetProperty("data"), "diagnoses");
        Assert.Equal(("diagnosis", 4, 1), (diagnoses.GetProperty("classification").GetString(),
            diagnoses.GetProperty("columnCount").GetInt32(), diagnoses.GetProperty("foreignKeyCount").GetInt32()));
        Assert.Equal("person", Table((await Json(await client.GetAsync("/api/flock/schema"))).GetProperty("data"), "patients")
            .GetProperty("classification").GetString());
        Assert.Contains("patients ||--o{ diagnoses", connected.GetProperty("data").GetProperty("mermaidDiagram").GetString());

        var uploaded = await Json(await client.PostAsJsonAsync("/api/flock/schema/upload", new { ddl = Ddl }));
        Assert.Equal(2, uploaded.GetProperty("data").GetProperty("schema").GetProperty("tables").GetArrayLength());
        Assert.Contains((await Json(await client.GetAsync("/api/flock/library"))).GetProperty("data").EnumerateArray(),
            s => s.GetProperty("tableCount").GetInt32() > 0);

        await client.PostAsJsonAsync("/api/flock/connect", new { connectionString = ConnectionString });
        await ExecuteAsync($"INSERT INTO {_schema}.patients (mrn, first_name, last_name, birth_date, sex) VALUES ('R-1', 'Ann', 'Real', '1970-01-01', 'F');" +
            $"INSERT INTO {_schema}.diagnoses (patient_id, icd10_code, recorded_on) SELECT id, 'I10', '2024-01-01' FROM {_schema}.patients;");
        var learned = await client.PostAsJsonAsync("/api/flock/learn", new { sampleSize = 100 });
        Assert.Equal(HttpStatusCode.OK, learned.StatusCode);
        var name = (await Json(learned)).GetProperty("data").GetProperty("name").GetString()!;
        Assert.Contains((await Json(await client.GetAsync("/api/flock/profiles"))).GetProperty("data").EnumerateArray(),
            p => p.GetProperty("name").GetString() == name);
        Assert.True(File.Exists(Path.Combine(bridge.DataPath, "flock", "profiles", name + ".json")));
    }

    [PostgresFact]
    public async Task J35_generate_runs_a_job_of_the_requested_count_with_its_download_and_analytics()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        await client.PostAsJsonAsync("/api/flock/schema/upload", new { ddl = Ddl });

        var jobId = await GenerateAsync(client, 10);

        var csv = (await Json(await client.GetAsync($"/api/flock/generate/{jobId}/download?format=CSV"))).GetProperty("data");
        Assert.Equal("csv", csv.GetProperty("format").GetString());
        Assert.Equal(11, csv.GetProperty("files").GetProperty("patients.csv").GetString()!.Trim().Split('\n').Length);
        var analytics = (await Json(await client.GetAsync($"/api/flock/generate/{jobId}/analytics"))).GetProperty("data");
        Assert.Equal(10, analytics.GetProperty("totalPatients").GetInt32());
        Assert.Equal(10, analytics.GetProperty("sexDistribution").EnumerateObject().Sum(p => p.Value.GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/flock/generate/no-such-job")).StatusCode);
    }

    [PostgresFact]
    public async Task J36_dry_run_writes_nothing_seed_inserts_the_generated_rows_cleanup_removes_them_and_config_is_kept()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        await client.PostAsJsonAsync("/api/flock/connect", new { connectionString = ConnectionString });
        await client.PostAsJsonAsync("/api/flock/schema/upload", new { ddl = Ddl });
        var jobId = await GenerateAsync(client, 10);

        var dryRun = await Json(await client.PostAsJsonAsync("/api/flock/seed/dry-run", new { connectionString = ConnectionString }));
        Assert.Contains($"INSERT INTO \"{_schema}\".\"patients\"", dryRun.GetProperty("data").GetProperty("sql").GetString());
        Assert.Equal(0, await CountAsync("patients"));

        var seeded = (await Json(await client.PostAsJsonAsync("/api/flock/seed", new { connectionString = ConnectionString }))).GetProperty("data");
        var counts = seeded.GetProperty("tableRowCounts").EnumerateArray()
            .ToDictionary(c => c.GetProperty("tableName").GetString()!, c => c.GetProperty("rows").GetInt32());
        Assert.Equal(10, await CountAsync("patients"));
        Assert.Equal(counts[$"{_schema}.diagnoses"], await CountAsync("diagnoses"));
        Assert.All(seeded.GetProperty("fkIntegrity").EnumerateArray(), c => Assert.True(c.GetProperty("passed").GetBoolean()));

        var cleanup = await client.DeleteAsync($"/api/flock/seed/cleanup?connectionString={Uri.EscapeDataString(ConnectionString)}");
        Assert.Equal(HttpStatusCode.OK, cleanup.StatusCode);
        Assert.Equal((0, 0), (await CountAsync("patients"), await CountAsync("diagnoses")));

        var compliance = (await Json(await client.GetAsync($"/api/flock/compliance/{jobId}"))).GetProperty("data");
        Assert.Equal(jobId, compliance.GetProperty("jobId").GetString());
        Assert.True(compliance.GetProperty("syntheticDataOnly").GetBoolean());

        await client.PostAsJsonAsync("/api/flock/config", new { name = "nightly", schemaRef = "clinical-core", count = 50, format = "csv", seed = 3 });
        var config = (await Json(await client.GetAsync("/api/flock/config/nightly"))).GetProperty("data");
        Assert.Equal((50, "clinical-core"), (config.GetProperty("count").GetInt32(), config.GetProperty("schemaRef").GetString()));
        Assert.True(File.Exists(Path.Combine(bridge.DataPath, "flock", "configs", "nightly.json")));
    }

    private static async Task<string> GenerateAsync(HttpClient client, int count)
    {
        var started = await client.PostAsJsonAsync("/api/flock/generate", new { count, seed = 5 });
        var jobId = (await Json(started)).GetProperty("data").GetProperty("jobId").GetString()!;
        JsonElement job;
        do job = (await Json(await client.GetAsync($"/api/flock/generate/{jobId}"))).GetProperty("data");
        while (job.GetProperty("status").GetString() == "running" && await Task.Delay(20).ContinueWith(_ => true));
        Assert.Equal(("completed", count), (job.GetProperty("status").GetString(), job.GetProperty("generatedCount").GetInt32()));
        return jobId;
    }

    private JsonElement Table(JsonElement schema, string name) => schema.GetProperty("tables").EnumerateArray()
        .Single(t => t.GetProperty("schema").GetString() == _schema && t.GetProperty("name").GetString() == name);

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private async Task<int> CountAsync(string table)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand($"SELECT count(*) FROM {_schema}.{table}", connection);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
