/*
 * One endpoint probe result: reachability plus optional status code, failure text, content type
 * and elapsed milliseconds.
 */
namespace Belrorex.Loft.Commissioning.Drift;

public sealed record EndpointPublicationObservation
{
    public required bool Reachable { get; init; }
    public int? StatusCode { get; init; }
    public string? TransportFailure { get; init; }
    public string? ContentType { get; init; }
    public int? ElapsedMilliseconds { get; init; }
}
