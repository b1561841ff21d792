/*
 * Request record in which Endpoint must be set at creation, while ApiKey may stay null.
 */
namespace Belrorex.Bridge;
public record CompatModelDiscoveryRequest
{
    public required string Endpoint { get; init; }
    public string? ApiKey { get; init; }
}
