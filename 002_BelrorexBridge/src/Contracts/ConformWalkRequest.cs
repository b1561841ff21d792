/*
 * Request body naming an endpoint, with optional auth, resource filter and Ig.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>Body of POST /api/conform/walk.</summary>
public record ConformWalkRequest
{
    public required string Endpoint { get; init; }

    /// <summary>Caller-supplied access token.</summary>
    public string? Auth { get; init; }

    public IReadOnlyList<string>? OnlyResources { get; init; }

    public string? Ig { get; init; }

    /// <summary>
    /// Defaults to 1 unless the caller sets it.
    /// </summary>
    public int SampleSize { get; init; } = 1;
}
