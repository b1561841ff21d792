using System.Runtime.CompilerServices;
using System.Text.Json;
using Patient = Hl7.Fhir.Model.Patient;
using Hl7.Fhir.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Runs;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Execution;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Mapping.Centricity;
using Belrorex.Migrate.Mapping.Policies;
using Belrorex.Migrate.Orchestration;
using Belrorex.Migrate.Resume;
using Belrorex.Tests.Flock;
using Xunit;

namespace Belrorex.Tests.Migrate;

/// <summary>
/// Exports started through <see cref="MigrateRunJobService"/>, and the analyst over their output, with
/// Migrate's services registered as the program registers them (no AI provider configured, so the
/// analyst answers with its facts alone); the PostgreSQL one reads the views of centricity-views.sql.
/// </summary>
[Collection(PostgresCollection.Name)]
public class MigrateJobServiceTests : IAsyncLifetime
{
    private readonly string _schema = "migrate_rt_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _output = Path.Combine(Path.GetTempPath(), "belrorex-jobs-" + Guid.NewGuid().ToString("N"));
    private static string? Postgres => Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable);

    public async Task InitializeAsync()
    {
        if (string.IsNullOrWhiteSpace(Postgres))
            return;
        await ExecuteAsync($"CREATE SCHEMA {_schema}; SET search_path TO {_schema};\n" + File.ReadAllText(Path.Combine(Path.GetDirectoryName(ThisFile())!, "centricity-views.sql")));
    }

    public async Task DisposeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Postgres))
            await ExecuteAsync($"DROP SCHEMA IF EXISTS {_schema} CASCADE");
        foreach (var directory in new[] { _output, _output + ".artifacts" }.Where(Directory.Exists))
            Directory.Delete(directory, recursive: true);
    }

    [PostgresFact]
    public async Task An_export_started_as_a_job_writes_ndjson_manifest_and_reconciliation_from_the_centricity_views()
    {
        var jobs = Services(new RowSourceFactory()).GetRequiredService<MigrateRunJobService>();
        var source = $"{Postgres};Search Path={_schema}";

        var started = jobs.Start(Command(source, ["Patient", "Encounter", "Observation", "Condition", "MedicationRequest", "Procedure"], resume: false));

        Assert.True(started.IsSuccess, started.IsFailure ? started.Error.Message : null);
        var finished = await FinishedAsync(jobs, started.Value.RunId);
        Assert.Equal(MigrateRunState.CompletedWithFailures, finished.State);
        var reconciliation = finished.Outcome!.Result!.Reconciliation;
        Assert.Equal(started.Value.RunId, reconciliation.ExportRunId);
        Assert.Equal((3L, 2L, 1L), (reconciliation.PerResource["Patient"].RowsRead, reconciliation.PerResource["Patient"].ResourcesEmitted, reconciliation.PerResource["Patient"].Failures));
        Assert.Equal("3", Assert.Single(reconciliation.Failures).RowKey);
        Assert.Equal(["1", "2"], File.ReadAllLines(Path.Combine(_output, "Patient.ndjson")).Select(line => new FhirJsonDeserializer().Deserialize<Patient>(line).Id));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(_output, "manifest.json")));
        Assert.Equal(
            ["Condition:1", "Encounter:2", "MedicationRequest:1", "Observation:2", "Patient:2", "Procedure:1"],
            manifest.RootElement.GetProperty("output").EnumerateArray().Select(output => $"{output.GetProperty("type").GetString()}:{output.GetProperty("count").GetInt64()}").Order());
        Assert.True(File.Exists(Path.Combine(_output, "reconciliation.json")));
    }

    [Fact]
    public async Task A_cancelled_or_failed_job_resumes_from_its_checkpoint_under_a_new_job_id()
    {
        IReadOnlyList<ResourceRow> patients = [.. Enumerable.Range(1, 5).Select(i => InMemoryRowSource.Patient($"{i}", $"M-{i}", $"Family{i}"))];
        var rows = new Dictionary<string, IReadOnlyList<ResourceRow>> { ["FHIR_PATIENTVIEW"] = patients };
        var first = Services(new InMemoryRowSource(rows, failAfter: 3)).GetRequiredService<MigrateRunJobService>();
        var interrupted = await FinishedAsync(first, first.Start(Command("Host=unused;Database=ehr", ["Patient"], resume: false)).Value.RunId);
        Assert.True(interrupted.Outcome!.Recovery!.CheckpointAvailable);

        var second = Services(new InMemoryRowSource(rows)).GetRequiredService<MigrateRunJobService>();
        var resumed = await FinishedAsync(second, second.Start(Command("Host=unused;Database=ehr", ["Patient"], resume: true)).Value.RunId);

        Assert.Equal(MigrateRunState.Completed, resumed.State);
        Assert.True(resumed.Outcome!.Result!.Reconciliation.Checkpoint.Resumed);
        Assert.Equal(interrupted.RunId, resumed.Outcome.Result.Reconciliation.ExportRunId);
        Assert.Equal(5, File.ReadAllLines(Path.Combine(_output, "Patient.ndjson")).Length);
    }

    [Fact]
    public async Task The_analysts_cutover_check_blocks_on_the_exports_failures_and_its_notes_verify()
    {
        IReadOnlyList<ResourceRow> patients = [InMemoryRowSource.Patient("1", "M-1", "Lovelace"), InMemoryRowSource.Patient("2", null, "Hopper")];
        var services = Services(new InMemoryRowSource(new Dictionary<string, IReadOnlyList<ResourceRow>> { ["FHIR_PATIENTVIEW"] = patients }));
        var jobs = services.GetRequiredService<MigrateRunJobService>();
        await FinishedAsync(jobs, jobs.Start(Command("Host=unused;Database=ehr", ["Patient"], resume: false)).Value.RunId);
        services.GetRequiredService<MigrateAnalystContextStore>().Bind(new MigrateAnalystContext("Host=unused;Database=ehr", _output, ["Patient"], "centricity"));
        var tools = services.GetRequiredService<MigrateAgentToolExecutor>();

        var call = new ToolTurn { ToolName = "migrate_cutover_readiness", ArgumentsJson = "{}" };
        var result = await tools.ExecuteAsync(call);

        Assert.True(result.IsSuccess, result.IsFailure ? result.Error.Message : null);
        var machine = services.GetRequiredService<LumenToolResultJsonCodec>().Deserialize(result.Value).Value.Machine!.Value;
        Assert.False(machine.GetProperty("facts").GetProperty("ready").GetBoolean());
        Assert.Equal(["no-failures"], machine.GetProperty("facts").GetProperty("blocking").EnumerateArray().Select(name => name.GetString()));
        Assert.Equal(LumenRunVerificationStatus.Passed, (await tools.VerifyArtifactAsync(call with { Result = result.Value }))!.Status);
    }

    private MigrateRunCommand Command(string source, IReadOnlyList<string> resources, bool resume) =>
        new(source, _output, resources, Since: null, BatchSize: 2, Deidentify: false, DeidentificationSalt: null, DeidentificationDateShift: null,
            Resume: resume, DryRun: false, SourceAdapter: CentricityServiceCollectionExtensions.AdapterKey);

    /// <summary>Migrate's services as the program registers them, over the given row source factory.</summary>
    private ServiceProvider Services(IRowSourceFactory rowSources)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<ISensitiveChartPolicy, RestrictedMetaSecurityPolicy>();
        services.AddCentricityMappers().AddCentricityExportables();
        services.AddSingleton(rowSources);
        services.AddSingleton<IExportCheckpoint, CheckpointStore>();
        services.AddSingleton<IDeIdentificationService, DeIdentificationService>();
        services.AddSingleton<IBulkExportOrchestrator, BulkExportOrchestrator>();
        services.AddSingleton<IMigrateRunService, MigrateRunService>();
        services.AddSingleton<MigrateRunJobService>();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AI:StatePath"] = Path.Combine(Path.GetTempPath(), "belrorex-ai-" + Guid.NewGuid().ToString("N") + ".json") }).Build());
        services.AddSingleton<IAIConfigurationService, AIConfigurationService>();
        services.AddSingleton<IAIProviderResolver, AIProviderResolver>();
        services.AddSingleton<IJudgeAccessPolicy, JudgeAccessPolicy>();
        services.AddSingleton<ILumenArtifactStore>(new FileLumenArtifactStore(_output + ".artifacts"));
        services.AddSingleton<LumenToolResultJsonCodec>();
        services.AddSingleton<MigrateAnalystContextStore>();
        services.AddSingleton<IMigrateAnalystService, MigrateAnalystService>();
        services.AddSingleton<MigrateAgentToolExecutor>();
        return services.BuildServiceProvider();
    }

    private static async Task<MigrateRunSnapshot> FinishedAsync(MigrateRunJobService jobs, string runId)
    {
        for (var waited = 0; waited < 600; waited++)
        {
            var snapshot = jobs.Get(runId).Value;
            if (snapshot.IsTerminal)
                return snapshot;
            await Task.Delay(50);
        }

        throw new TimeoutException($"Migration run {runId} did not finish.");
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
