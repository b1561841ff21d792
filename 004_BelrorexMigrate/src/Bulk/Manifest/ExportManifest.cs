using System.Text.Json.Serialization;

namespace Belrorex.Migrate.Bulk.Manifest;

/// <summary>
/// The completion manifest of a local export, in the FHIR Bulk Data manifest shape:
/// <c>transactionTime</c>, <c>request</c>, <c>requiresAccessToken</c>, <c>output</c> and <c>error</c>.
/// </summary>
public sealed record ExportManifest(
    [property: JsonPropertyName("transactionTime")] DateTimeOffset TransactionTime,
    [property: JsonPropertyName("request")] string Request,
    [property: JsonPropertyName("requiresAccessToken")] bool RequiresAccessToken,
    [property: JsonPropertyName("output")] IReadOnlyList<ManifestOutput> Output,
    [property: JsonPropertyName("error")] IReadOnlyList<ManifestOutput> Error);

/// <summary>One NDJSON file of the export: its resource type, path relative to the manifest and line count.</summary>
public sealed record ManifestOutput(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("count")] long Count);
