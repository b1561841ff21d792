using System.Text.Json.Serialization;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response body for POST /api/bridge/run/replay.
/// </summary>
public sealed record RunReplayResponse
{
    /// <summary>The replayed messages.</summary>
    public required IReadOnlyList<string> Messages { get; init; }

    /// <summary>Effective seed used for replay (from run).</summary>
    public required int EffectiveSeed { get; init; }

    /// <summary>Message standard used for the replay.</summary>
    public required string Standard { get; init; }

    /// <summary>Message type used for the replay.</summary>
    public required string MessageType { get; init; }

    /// <summary>Number of messages replayed.</summary>
    public required int Count { get; init; }

    /// <summary>The run ID that was replayed.</summary>
    public string? RunId { get; init; }

    /// <summary>True when the request's determinism version matched this binary.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DeterminismVersionMatch { get; init; }

    /// <summary>True when the recomputed result hash matched the request's expected hash.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HashMatched { get; init; }
}
