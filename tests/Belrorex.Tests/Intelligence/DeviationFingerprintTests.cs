using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Intelligence;
using Xunit;

namespace Belrorex.Tests.Intelligence;

public class DeviationFingerprintTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), "belrorex-fingerprint-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose() => File.Delete(_db);

    [Fact]
    public async Task The_same_structural_fault_with_different_values_is_one_fingerprint_counted_twice()
    {
        // As AddLoftIntelligence joins them: classifier, then the fingerprint service over SQLite.
        var repository = new FingerprintSqliteRepository($"Data Source={_db};Pooling=False", NullLogger<FingerprintSqliteRepository>.Instance);
        await repository.InitializeAsync();
        var fingerprints = new FingerprintService(repository, NullLogger<FingerprintService>.Instance);
        var classifier = new DeviationClassifier();

        ValidationIssue BadDate(string value) => new()
        {
            Location = "PID.7",
            Severity = ValidationSeverity.Error,
            Message = $"Date of birth '{value}' is not a valid HL7 date",
            RuleId = "HL7-TS-001",
            ExpectedValue = "YYYYMMDD",
            ActualValue = value,
        };

        var baseline = new InterfaceBaseline("adt-in", DateTime.UtcNow, false, 0, DateTime.UtcNow, DateTime.UtcNow,
            new Dictionary<(int DayOfWeek, int Hour), HourlyBaselineStats>());
        var first = Assert.Single(classifier.Classify("adt-in", "MSH|...", baseline, [BadDate("1980-02-31")]));
        var second = Assert.Single(classifier.Classify("adt-in", "MSH|...", baseline, [BadDate("2001-13-40")]));

        var (firstIsNew, created) = await fingerprints.RecordDeviationAsync(first, "adt-in");
        var (secondIsNew, repeated) = await fingerprints.RecordDeviationAsync(second, "adt-in");

        Assert.True(firstIsNew);
        Assert.False(secondIsNew);
        Assert.Equal(created.FingerprintKey, repeated.FingerprintKey);
        var stored = await repository.GetFingerprintAsync(created.FingerprintKey);
        Assert.NotNull(stored);
        Assert.Equal(2, stored!.OccurrenceCount);
        Assert.Equal(FingerprintStatus.Open, stored.Status);
    }
}
