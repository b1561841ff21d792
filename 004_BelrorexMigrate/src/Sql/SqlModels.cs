/*
 * Immutable records that describe an SQL export snapshot and its per-type sources, plus one staged
 * FHIR resource row.
 */
namespace Belrorex.Migrate.Sql;

public sealed record SqlExportSnapshot(
    string Directory,
    string ManifestDigest,
    IReadOnlyList<SqlExportSource> Sources);

public sealed record SqlExportSource(
    string FhirType,
    string Path,
    long? ExpectedCount,
    string Digest);

public sealed record FhirStagingRow(
    string Id,
    string PatientId,
    string EncounterId,
    DateTimeOffset? LastUpdated,
    string Payload)
{
    /// <summary>
    /// Outside the positional constructor, so it stays empty unless set with an object initializer
    /// or a with-expression.
    /// </summary>
    public string ResourceType { get; init; } = string.Empty;
}
