/*
 * Record whose Models list of strings must be supplied when it is created.
 */
namespace Belrorex.Bridge;

public record CompatModelDiscoveryResponse
{
	public required List<string> Models { get; init; }
}
