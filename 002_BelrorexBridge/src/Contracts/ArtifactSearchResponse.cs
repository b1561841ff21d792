namespace Belrorex.Bridge.Contracts;

/// <summary>GET /api/artifacts/search response: the items found, how many matched, whether some were left off.</summary>
public sealed record ArtifactSearchResponse
{
    /// <summary>The search text, or null when none was given.</summary>
    public string? Query { get; init; }

    public required IReadOnlyList<ArtifactItemResponse> Items { get; init; }

    public required int Total { get; init; }

    public required bool Truncated { get; init; }
}
