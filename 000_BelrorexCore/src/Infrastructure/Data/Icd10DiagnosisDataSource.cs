using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Infrastructure.Data;

/// <summary>
/// The ICD-10-CM codes shipped with the engine (<c>Reference/icd10-cm.json</c>, embedded), loaded
/// once.
/// </summary>
public sealed class Icd10DiagnosisDataSource : IDiagnosisDataSource
{
    private static readonly Lazy<IReadOnlyList<DiagnosisCode>> Codes = new(Load);

    public Task<IReadOnlyList<DiagnosisCode>> GetDiagnosisCodesAsync() => Task.FromResult(Codes.Value);

    private static IReadOnlyList<DiagnosisCode> Load()
    {
        using var stream = ReferenceDataJson.Open("icd10-cm.json");
        var file = JsonSerializer.Deserialize<CodeFile>(stream, ReferenceDataJson.Options)
            ?? throw new InvalidDataException("The ICD-10 reference data file is empty.");
        return file.Codes;
    }

    private sealed record CodeFile(List<DiagnosisCode> Codes);
}
