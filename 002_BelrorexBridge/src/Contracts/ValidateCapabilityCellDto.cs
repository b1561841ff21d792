/*
 * Capability cell keyed by artifact type instead of message type; all four properties are
 * required.
 */
namespace Belrorex.Bridge.Contracts;

public record ValidateCapabilityCellDto
{
    public required string Standard { get; init; }

    public required string ArtifactType { get; init; }

    public required string Level { get; init; }

    public required string Basis { get; init; }
}
