/*
 * Request and error bodies for run operations; the request records have only optional members, so
 * absent fields arrive as null.
 */
using System.Text.Json;

namespace Belrorex.Bridge.Contracts;

public sealed record RunArtifactRequest
{
    public string? Artifact { get; init; }
}

public sealed record RunShareRequest
{
    public JsonElement? Manifest { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
}

public sealed record RunErrorResponse
{
    public required string Error { get; init; }
}
