/*
 * JSON shape for a message template's structure. Only StructureFingerprint is required, the
 * collections default to empty, and Content is the only member that can be null.
 */
using System.Text.Json.Serialization;

namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record MessageTemplatePayload
{
    [JsonPropertyName("structure_fingerprint")]
    public required string StructureFingerprint { get; init; }

    [JsonPropertyName("segment_ordering")] public IReadOnlyList<string> SegmentOrdering { get; init; } = Array.Empty<string>();

    [JsonPropertyName("field_population_bitmaps")]
    public IReadOnlyDictionary<string, IReadOnlyList<bool>> FieldPopulationBitmaps { get; init; } =
        new Dictionary<string, IReadOnlyList<bool>>();

    [JsonPropertyName("coded_value_systems")]
    public IReadOnlyList<string> CodedValueSystems { get; init; } = Array.Empty<string>();

    [JsonPropertyName("content")] public string? Content { get; init; }
}
