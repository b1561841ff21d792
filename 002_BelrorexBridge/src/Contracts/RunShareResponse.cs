using System.Text.Json;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response body for POST /api/bridge/run/share.
/// </summary>
public sealed record RunShareResponse
{
    /// <summary>The shareable envelope JSON document.</summary>
    public required JsonElement Envelope { get; init; }

    /// <summary>Relative path to download the envelope.</summary>
    public required string Link { get; init; }

    /// <summary>The run ID included in the envelope.</summary>
    public required string RunId { get; init; }
}
