/*
 * JSON shape for a single code system and category share; all three members are required and use
 * snake_case names.
 */
using System.Text.Json.Serialization;

namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record TerminologyDistributionPayload
{
    [JsonPropertyName("code_system")]
    public required string CodeSystem { get; init; }

    [JsonPropertyName("category")] public required string Category { get; init; }

    [JsonPropertyName("percentage")]
    public required double Percentage { get; init; }
}
