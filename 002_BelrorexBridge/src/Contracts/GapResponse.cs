namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Expected step that is missing from a trace.
/// </summary>
public record GapResponse
{
    public required string SequenceName { get; init; }
    public required string ExpectedStep { get; init; }
    public string? ExpectedInterface { get; init; }
    public required string AfterStep { get; init; }
    public required string AfterTimestamp { get; init; }
    public double MaxLatencyMs { get; init; }
    /// <summary>
    /// ElapsedMs may be null, while MaxLatencyMs always holds a value and is zero when left unset.
    /// </summary>
    public double? ElapsedMs { get; init; }
}
