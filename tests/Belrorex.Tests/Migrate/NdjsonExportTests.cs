using System.Text.Json;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Mapping.Centricity;
using Belrorex.Migrate.Mapping.Policies;
using Xunit;

namespace Belrorex.Tests.Migrate;

public class NdjsonExportTests : IDisposable
{
    private readonly string _output = Path.Combine(Path.GetTempPath(), "belrorex-ndjson-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_output, recursive: true);

    [Fact]
    public async System.Threading.Tasks.Task Exported_patients_are_one_per_line_and_the_manifest_lists_the_file_with_its_count()
    {
        var source = new InMemoryRowSource(new Dictionary<string, IReadOnlyList<ResourceRow>>
        {
            ["FHIR_PATIENTVIEW"] = [InMemoryRowSource.Patient("1", "M-1", "Lovelace"), InMemoryRowSource.Patient("2", "M-2", "Hopper"), InMemoryRowSource.Patient("3", "M-3", "Noether")],
        });
        var patients = new TypedExportableAdapter<Patient>("centricity", new CentricityPatientTransformer(new IncludeWithoutFlagPolicy()));
        var exporter = new BulkExporter(source, [patients]);

        var result = await exporter.ExportAsync(
            new ExportRequest("Host=unused", _output, ["Patient"], BatchSize: 2, Since: null, DryRun: false, SourceAdapter: null),
            CancellationToken.None);

        Assert.True(result.IsSuccess, result.IsFailure ? result.Error.Message : null);
        var lines = await File.ReadAllLinesAsync(Path.Combine(_output, "Patient.ndjson"));
        Assert.Equal(["1", "2", "3"], lines.Select(line => new FhirJsonDeserializer().Deserialize<Patient>(line).Id));

        using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(result.Value.ManifestPath));
        var output = Assert.Single(manifest.RootElement.GetProperty("output").EnumerateArray());
        Assert.Equal("Patient", output.GetProperty("type").GetString());
        Assert.Equal("Patient.ndjson", output.GetProperty("url").GetString());
        Assert.Equal(3, output.GetProperty("count").GetInt64());
        Assert.False(manifest.RootElement.GetProperty("requiresAccessToken").GetBoolean());
    }
}
