using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Execution;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Mapping.Centricity;
using Belrorex.Migrate.Mapping.Policies;
using Belrorex.Migrate.Orchestration;
using Belrorex.Migrate.Resume;
using Xunit;

namespace Belrorex.Tests.Migrate;

public class MigrateRunTests : IDisposable
{
    private readonly string _output = Path.Combine(Path.GetTempPath(), "belrorex-run-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_output, recursive: true);

    private static readonly IReadOnlyList<ResourceRow> FivePatients =
        [.. Enumerable.Range(1, 5).Select(i => InMemoryRowSource.Patient($"{i}", $"M-{i}", $"Family{i}"))];

    private static MigrateRunService RunService(IReadOnlyList<ResourceRow> patients, int? failAfter = null)
    {
        var source = new InMemoryRowSource(new Dictionary<string, IReadOnlyList<ResourceRow>> { ["FHIR_PATIENTVIEW"] = patients }, failAfter);
        IExportableTransformer[] transformers = [new TypedExportableAdapter<Patient>(CentricityServiceCollectionExtensions.AdapterKey, new CentricityPatientTransformer(new IncludeWithoutFlagPolicy()))];
        var checkpoint = new CheckpointStore();
        return new MigrateRunService(new BulkExportOrchestrator(source, transformers, new DeIdentificationService(), checkpoint), checkpoint);
    }

    private MigrateRunCommand Command(bool resume = false, bool deidentify = false) =>
        new("Host=unused;Database=ehr", _output, ["Patient"], Since: null, BatchSize: 2, Deidentify: deidentify, DeidentificationSalt: deidentify ? "pepper" : null,
            DeidentificationDateShift: deidentify ? "+30d" : null, Resume: resume, DryRun: false, SourceAdapter: "centricity", RunId: "run-1");

    private string[] ExportedPatientIds() =>
        [.. File.ReadAllLines(Path.Combine(_output, "Patient.ndjson")).Select(line => new FhirJsonDeserializer().Deserialize<Patient>(line).Id)];

    [Fact]
    public async System.Threading.Tasks.Task An_interrupted_export_resumes_from_its_checkpoint_and_writes_each_row_once()
    {
        var interrupted = await RunService(FivePatients, failAfter: 3).ExecuteAsync(Command(), CancellationToken.None);

        Assert.Equal(MigrateRunState.Failed, interrupted.State);
        Assert.True(interrupted.Recovery!.CheckpointAvailable);

        var resumed = await RunService(FivePatients).ExecuteAsync(Command(resume: true), CancellationToken.None);

        Assert.Equal(MigrateRunState.Completed, resumed.State);
        Assert.Equal(["1", "2", "3", "4", "5"], ExportedPatientIds());
        Assert.True(resumed.Result!.Reconciliation.Checkpoint.Resumed);
        Assert.Equal(5, resumed.Result.Reconciliation.PerResource["Patient"].ResourcesEmitted);
        Assert.False(new CheckpointStore().Exists(_output));
    }

    [Fact]
    public async System.Threading.Tasks.Task Reconciliation_counts_rows_read_emitted_and_failed_and_names_the_failed_row()
    {
        var outcome = await RunService(
            [InMemoryRowSource.Patient("1", "M-1", "Lovelace"), InMemoryRowSource.Patient("2", null, "Hopper"), InMemoryRowSource.Patient("3", "M-3", "Noether")])
            .ExecuteAsync(Command(), CancellationToken.None);

        Assert.Equal(MigrateRunState.CompletedWithFailures, outcome.State);
        Assert.Equal(4, outcome.ExitCode);
        var patients = outcome.Result!.Reconciliation.PerResource["Patient"];
        Assert.Equal((3L, 2L, 1L), (patients.RowsRead, patients.ResourcesEmitted, patients.Failures));
        var failure = Assert.Single(outcome.Result.Reconciliation.Failures);
        Assert.Equal(("2", "FHIR_PATIENTVIEW"), (failure.RowKey, failure.ViewName));
        Assert.True(File.Exists(Path.Combine(_output, "reconciliation.json")));
    }

    [Fact]
    public async System.Threading.Tasks.Task A_deidentified_export_writes_pseudonyms_and_shifted_dates_instead_of_the_patients_data()
    {
        var outcome = await RunService([InMemoryRowSource.Patient("1", "M-1", "Lovelace"), InMemoryRowSource.Patient("2", "M-2", "Hopper")])
            .ExecuteAsync(Command(deidentify: true), CancellationToken.None);

        Assert.Equal(MigrateRunState.Completed, outcome.State);
        var exported = File.ReadAllText(Path.Combine(_output, "Patient.ndjson"));
        Assert.DoesNotContain("Lovelace", exported);
        Assert.DoesNotContain("M-1", exported);
        var patients = exported.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => new FhirJsonDeserializer().Deserialize<Patient>(line)).ToArray();
        Assert.Equal(2, patients.Select(patient => patient.Id).Distinct().Count());
        Assert.All(patients, patient => Assert.Equal("1980-04-06", patient.BirthDate));
        Assert.True(outcome.Result!.Reconciliation.Deidentified);
        Assert.Equal(30, outcome.Result.Reconciliation.DeidentificationOptions!.DateShiftDays);
    }
}
