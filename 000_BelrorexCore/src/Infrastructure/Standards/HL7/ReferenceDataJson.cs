using System.Text.Json;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>The JSON settings the embedded reference data files are read with.</summary>
internal static class ReferenceDataJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Opens an embedded reference data file by its file name (e.g. <c>icd10-cm.json</c>).</summary>
    public static Stream Open(string fileName) =>
        typeof(ReferenceDataJson).Assembly.GetManifestResourceStream("Belrorex.Core.Data." + fileName)
        ?? throw new InvalidOperationException($"The reference data resource '{fileName}' is missing from the assembly.");
}
