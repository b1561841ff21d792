namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response body for POST /api/bridge/run/verify.
/// </summary>
public sealed record RunVerifyResponse
{
    /// <summary>True when the output hash matches the expected hash.</summary>
    public required bool Verified { get; init; }

    /// <summary>Recomputed output hash.</summary>
    public required string OutputHash { get; init; }

    /// <summary>Hash supplied by the caller.</summary>
    public required string ExpectedHash { get; init; }

    /// <summary>True when the request's determinism version matches this binary.</summary>
    public required bool DeterminismVersionMatch { get; init; }

    /// <summary>Index of the first divergence, when one was found.</summary>
    public int? FirstDivergingIndex { get; init; }
}
