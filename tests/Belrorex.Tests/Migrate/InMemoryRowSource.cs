using System.Runtime.CompilerServices;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Tests.Migrate;

/// <summary>
/// Rows the test makes, served per view in place of a database. With <c>failAfter</c> set, reading
/// throws once that many rows of a view were handed out, as a dropped connection would.
/// </summary>
internal sealed class InMemoryRowSource(IReadOnlyDictionary<string, IReadOnlyList<ResourceRow>> rows, int? failAfter = null)
    : IRowSource, IRowSourceFactory
{
    public IRowSource Create(string connectionString) => this;

    public async IAsyncEnumerable<ResourceRow> ReadAsync(string viewName, DeltaWindow? delta, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var served = 0;
        foreach (var row in rows.GetValueOrDefault(viewName) ?? [])
        {
            if (served++ == failAfter)
                throw new IOException("The source connection dropped.");
            await Task.Yield();
            yield return row;
        }
    }

    public static ResourceRow Patient(string pid, string? mrn, string lastName, string sex = "F") =>
        new("FHIR_PATIENTVIEW", new Dictionary<string, object>
        {
            ["PID"] = pid,
            ["MEDRECNO"] = mrn!,
            ["LASTNAME"] = lastName,
            ["FIRSTNAME"] = "Ada",
            ["SEX"] = sex,
            ["BIRTHDATE"] = new DateTime(1980, 3, 7),
        });
}
