/*
 * Request body identifying one resource by endpoint, type and id, plus a profile; only Auth may be
 * omitted.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>Body of POST /api/conform/probe.</summary>
public record ConformProbeRequest
{
    public required string Endpoint { get; init; }

    public required string ResourceType { get; init; }

    public required string ResourceId { get; init; }

    public required string Profile { get; init; }

    public string? Auth { get; init; }
}
