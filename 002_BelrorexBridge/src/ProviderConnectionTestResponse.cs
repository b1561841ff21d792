/*
 * Record of a connection test result: Provider, Locus, TestedAt and SyntheticOnly must be set,
 * while Model and EndpointSummary may stay null.
 */
namespace Belrorex.Bridge;
public record ProviderConnectionTestResponse
{
    public required string Provider { get; init; }
    public string? Model { get; init; }
    public string? EndpointSummary { get; init; }
    public required string Locus { get; init; }
    public required DateTimeOffset TestedAt { get; init; }
    public required bool SyntheticOnly { get; init; }
}
