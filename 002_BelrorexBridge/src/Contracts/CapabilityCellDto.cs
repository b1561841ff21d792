/*
 * Init-only capability-cell record in which Version alone is optional and the other four
 * properties must be set.
 */
namespace Belrorex.Bridge.Contracts;

public record CapabilityCellDto
{
    public required string Standard { get; init; }

    public required string MessageType { get; init; }

    public string? Version { get; init; }

    public required string Level { get; init; }

    public required string Basis { get; init; }
}
