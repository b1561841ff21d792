/*
 * Immutable record that carries one required error message string.
 */
namespace Belrorex.Bridge.Contracts;

public sealed record ArtifactErrorResponse
{
    public required string Error { get; init; }
}
