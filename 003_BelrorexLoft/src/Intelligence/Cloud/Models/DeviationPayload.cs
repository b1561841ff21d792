/*
 * JSON shape for a structural deviation report, with snake_case names set by attributes. The four
 * required members must be set when the object is created, and the two lists default to empty
 * arrays.
 */
using System.Text.Json.Serialization;

namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record DeviationPayload
{
    [JsonPropertyName("fingerprint_hash")] public required string FingerprintHash { get; init; }

    [JsonPropertyName("deviation_type")] public required string DeviationType { get; init; }

    [JsonPropertyName("affected_segments")]
    public IReadOnlyList<string> AffectedSegments { get; init; } = Array.Empty<string>();

    [JsonPropertyName("affected_fields")] public IReadOnlyList<string> AffectedFields { get; init; } = Array.Empty<string>();

    [JsonPropertyName("severity")] public required string Severity { get; init; }

    [JsonPropertyName("timestamp")] public required DateTime Timestamp { get; init; }
}
