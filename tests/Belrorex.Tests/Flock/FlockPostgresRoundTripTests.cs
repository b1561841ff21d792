using Belrorex.Core.Infrastructure.Data;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Orchestration;
using Belrorex.Flock.SchemaLibrary;
using Npgsql;
using Xunit;

namespace Belrorex.Tests.Flock;

/// <summary>Connect, learn, generate, dry-run, seed and clean up against the PostgreSQL of <c>BELROREX_TEST_POSTGRES</c>.</summary>
[Collection(PostgresCollection.Name)]
public class FlockPostgresRoundTripTests : IAsyncLifetime
{
    private readonly string _schema = "flock_rt_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _data = Path.Combine(Path.GetTempPath(), "belrorex-flock-" + Guid.NewGuid().ToString("N"));
    private static string ConnectionString => Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)!;

    private string Ddl => $"""
        CREATE TABLE {_schema}.patients (id SERIAL PRIMARY KEY, mrn VARCHAR(20) NOT NULL UNIQUE, first_name TEXT NOT NULL,
                                         last_name TEXT NOT NULL, birth_date DATE NOT NULL, sex CHAR(1) NOT NULL);
        CREATE TABLE {_schema}.diagnoses (id SERIAL PRIMARY KEY, patient_id INT NOT NULL REFERENCES {_schema}.patients(id),
                                          icd10_code VARCHAR(10) NOT NULL, recorded_on DATE NOT NULL);
        """;

    public async Task InitializeAsync()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)))
            return;
        await ExecuteAsync($"CREATE SCHEMA {_schema}; {Ddl}" +
            $"INSERT INTO {_schema}.patients (mrn, first_name, last_name, birth_date, sex) VALUES ('REAL-1', 'Ann', 'Real', '1970-01-01', 'F');" +
            $"INSERT INTO {_schema}.diagnoses (patient_id, icd10_code, recorded_on) SELECT id, 'I10', '2024-01-01' FROM {_schema}.patients;");
    }

    public async Task DisposeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)))
            await ExecuteAsync($"DROP SCHEMA IF EXISTS {_schema} CASCADE");
        if (Directory.Exists(_data))
            Directory.Delete(_data, recursive: true);
    }

    [PostgresFact]
    public async Task Seeded_rows_keep_their_foreign_keys_and_cleanup_removes_only_them()
    {
        var flock = new FlockOrchestrator(new BuiltInSchemaLibrary(), new Icd10DiagnosisDataSource(), _data);

        var connected = await flock.ConnectAsync("postgres", ConnectionString);
        Assert.True(connected.IsSuccess, connected.IsFailure ? connected.Error.Message : null);
        var diagnosesTable = connected.Value.FindTable(_schema, "diagnoses");
        Assert.Equal("diagnosis", diagnosesTable!.Classification);
        Assert.Equal("patients", Assert.Single(diagnosesTable.ForeignKeys).ReferencedTable);

        var learned = await flock.LearnAsync(100);
        Assert.True(learned.IsSuccess, learned.IsFailure ? learned.Error.Message : null);
        Assert.True((await flock.IngestDdlSchemaAsync(Ddl, "postgres")).IsSuccess); // seed only this test's tables

        var jobId = (await flock.StartGenerationAsync(new PopulationOptions { Count = 25, Seed = 11 })).Value;
        GenerationJob job;
        do job = (await flock.GetJobStatusAsync(jobId)).Value;
        while (job.Status == GenerationJobStatus.Running && await Task.Delay(20).ContinueWith(_ => true));
        Assert.Equal(GenerationJobStatus.Completed, job.Status);

        var dryRun = (await flock.SeedSummaryAsync(ConnectionString, "postgres", dryRun: true)).Value;
        Assert.Contains($"INSERT INTO \"{_schema}\".\"patients\"", dryRun.Output);
        Assert.Equal((1, 1), (await CountAsync("patients"), await CountAsync("diagnoses")));

        var seeded = await flock.SeedSummaryAsync(ConnectionString, "postgres", dryRun: false);
        Assert.True(seeded.IsSuccess, seeded.IsFailure ? seeded.Error.Message : null);
        var seededDiagnoses = seeded.Value.Proof.TableRowCounts.Single(c => c.TableName.EndsWith(".diagnoses")).Rows;
        Assert.Equal(26, await CountAsync("patients"));
        Assert.Equal(1 + seededDiagnoses, await CountAsync("diagnoses"));
        Assert.All(seeded.Value.Proof.FkIntegrity, check => Assert.True(check.Passed));

        Assert.True((await flock.CleanupAsync(ConnectionString, "postgres")).IsSuccess);
        Assert.Equal((1, 1), (await CountAsync("patients"), await CountAsync("diagnoses")));
        Assert.Equal("REAL-1", await ScalarAsync($"SELECT mrn FROM {_schema}.patients"));
    }

    private async Task<int> CountAsync(string table) => Convert.ToInt32(await ScalarAsync($"SELECT count(*) FROM {_schema}.{table}"));

    private static async Task<object?> ScalarAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
