using Belrorex.Bridge.Agent;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Features.AiAgent;

/// <summary>
/// One NDJSON line in the agent stream. Discriminated by which optional
/// fields are populated:
///
///   { "step":   { ...AgentStepResponse }, "done": false }   — reasoning step
///   { "delta":  "chunk", "done": false }                     — answer text chunk
///   { "status": "Completed", "finalAnswer": "...", "plan": ["..."], "done": true }
///       — terminal frame
///   { "error":  "...", "done": true }                        — terminal error frame
///
/// Clients can read this either line-by-line via a ReadableStream parser
/// or by awaiting the full response and splitting on \n; the shape is
/// identical either way.
/// </summary>
public record AgentStreamFrame
{
    public AgentStepResponse? Step { get; init; }
    public string? Delta { get; init; }
    /// <summary>
    /// Not nullable, so "done" appears on every frame despite WhenWritingNull; clients can rely on
    /// it to detect the final line.
    /// </summary>
    public bool Done { get; init; }
    public string? Status { get; init; }
    public string? FinalAnswer { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<string>? Plan { get; init; }
    /// <summary>
    /// Set only on the successful done frame; null on every other frame and so left out.
    /// </summary>
    public AgentArtifactBindingInfo? Artifact { get; init; }
}
