namespace Belrorex.Migrate.Bulk;

/// <summary>Outcome of a completed bulk export.</summary>
/// <param name="ManifestPath">Full path of the written <c>manifest.json</c>.</param>
/// <param name="PerResource">Counts and file path per exported FHIR resource type.</param>
/// <param name="Elapsed">Wall-clock duration of the export.</param>
/// <param name="Delta">High-water marks of an incremental export; null for a full export.</param>
public sealed record ExportResult(
    string ManifestPath,
    IReadOnlyDictionary<string, ResourceExportSummary> PerResource,
    TimeSpan Elapsed,
    DeltaExportSummary? Delta);
