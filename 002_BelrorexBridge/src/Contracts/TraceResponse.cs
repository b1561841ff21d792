namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Trace response for a patient's message flow.
/// </summary>
public record TraceResponse
{
    public required string PatientId { get; init; }
    public double TotalSpanMs { get; init; }
    /// <summary>
    /// Events and Gaps default to empty lists, so a response that never sets them serializes them
    /// as [].
    /// </summary>
    public List<TraceEventResponse> Events { get; init; } = [];
    public List<GapResponse> Gaps { get; init; } = [];
}
