using System.IO;

namespace Belrorex.Migrate.Bulk.Writers;

/// <summary>
/// Names the NDJSON file for a FHIR resource type. The type name is used as-is.
/// </summary>
public static class ResourceFileNamer
{
    /// <summary>Extension of the per-resource-type NDJSON file.</summary>
    public const string NdjsonExtension = ".ndjson";

    /// <summary>Gets the NDJSON file name for a FHIR resource type.</summary>
    public static string FileNameFor(string fhirTypeName) => string.IsNullOrWhiteSpace(fhirTypeName)
            ? throw new System.ArgumentException("FHIR type name is required.", nameof(fhirTypeName))
            : fhirTypeName + NdjsonExtension;

    /// <summary>Gets the full NDJSON file path for a FHIR resource type.</summary>
    public static string PathFor(string outputDirectory, string fhirTypeName) => System.IO.Path.Combine(
            outputDirectory ?? throw new System.ArgumentNullException(nameof(outputDirectory)),
            FileNameFor(fhirTypeName));
}
