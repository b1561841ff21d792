using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.AI;

/// <summary>
/// Wraps a failed message with its validation context and optional surrounding signals
/// so the triage LLM has enough information to produce a meaningful, safe recommendation.
/// </summary>
public record TriageRequest
{
    /// <summary>The raw HL7 message content that failed validation.</summary>
    public required string MessageContent { get; init; }

    /// <summary>Validation issues identified by Belrorex's structural/semantic checkers.</summary>
    public required IReadOnlyList<ValidationIssue> ValidationErrors { get; init; }

    /// <summary>
    /// Recent messages on this interface that parsed successfully — gives the model
    /// a sense of what "normal" looks like so it can distinguish environment-wide
    /// failures from message-specific ones.
    /// </summary>
    public IReadOnlyList<string> RecentSuccessfulMessages { get; init; } = Array.Empty<string>();

    /// <summary>Optional vendor profile name to anchor rule-selection suggestions.</summary>
    public string? VendorProfile { get; init; }

    /// <summary>
    /// Stabilized-ID of the inbound interface this message arrived on, if known.
    /// Used by the backend to attach the exact ControlNode to ClarificationNeeded
    /// incidents so clarification questions can be scoped to the right interface.
    /// </summary>
    public string? InterfaceId { get; init; }

    /// <summary>
    /// The HL7 message type extracted from MSH.9 (e.g. "ADT^A01", "ORU^R01").
    /// Sent to the backend so noisy message types can be suppressed at the source.
    /// Null or empty when the triage command could not parse the message.
    /// </summary>
    public string? MessageType { get; init; }
}

/// <summary>
/// The structured result produced by <see cref="ITriageAssistant"/>.
/// </summary>
public record TriageResult
{
    /// <summary>Concise diagnosis of the failure — one or two sentences.</summary>
    public required string RootCause { get; init; }

    /// <summary>What the operator should do to resolve the issue.</summary>
    public required string SuggestedFix { get; init; }

    /// <summary>
    /// Model-assessed confidence that the diagnosis is correct (0.0–1.0).
    /// Values below 0.6 should be treated as speculative.
    /// </summary>
    public required double Confidence { get; init; }

    /// <summary>Ordered repair steps the operator can follow.</summary>
    public IReadOnlyList<TransformationSuggestion> TransformationSuggestions { get; init; } =
        Array.Empty<TransformationSuggestion>();

    /// <summary>
    /// Error signatures from memory that are similar to this one.
    /// Empty list when no similar issues were provided in the request.
    /// </summary>
    public IReadOnlyList<string> SimilarIssues { get; init; } = Array.Empty<string>();

    /// <summary>True when the result was produced by the AI service; false for rule-based fallback.</summary>
    public bool AiEnriched { get; init; }

    /// <summary>
    /// Token usage for this call, stamped by the backend.
    /// Null when consumed from the CLI flow.
    /// </summary>
    public TokenUsageRecord? TokenUsage { get; init; }
}

/// <summary>A source→target transformation repair step.</summary>
public record TransformationSuggestion
{
    /// <summary>
    /// The four required fields must be set on every step, so even a step with no snippet names the
    /// field, both formats and the reason for the change.
    /// </summary>
    public required string SourceField { get; init; }
    public required string SourceFormat { get; init; }
    public required string TargetFormat { get; init; }
    public required string Explanation { get; init; }
    /// <summary>
    /// Both snippets are nullable and independent. A step may carry one, both or neither, and
    /// consumers must fall back to Explanation when a snippet is null.
    /// </summary>
    public string? MirthTransformSnippet { get; init; }
    public string? RhapsodyTransformSnippet { get; init; }
}

// ---------------------------------------------------------------------------
// Pattern analysis
// ---------------------------------------------------------------------------

/// <summary>
/// Carries a rolling window of chronological validation errors for pattern detection.
/// </summary>
public record PatternAnalysisRequest
{
    /// <summary>Stabilized ID of the inbound interface being analysed.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Chronological validation errors the model should look for patterns in.</summary>
    public required IReadOnlyList<TimestampedError> ErrorHistory { get; init; }

    /// <summary>Recent successful messages on this interface for baseline comparison.</summary>
    public IReadOnlyList<string> RecentSuccessfulMessages { get; init; } = Array.Empty<string>();
}

/// <summary>A timestamped single validation issue.</summary>
public record TimestampedError
{
    /// <summary>
    /// Nothing here fixes the DateTimeKind. ErrorHistory is described as chronological, so every
    /// record in one request should use the same kind, or the order and trend read from it shift.
    /// </summary>
    public required DateTime Timestamp { get; init; }
    /// <summary>
    /// Required, so each history entry always carries the issue that clusters are grouped by.
    /// </summary>
    public required ValidationIssue Error { get; init; }
    /// <summary>
    /// Optional, so a record may carry only its ValidationIssue. Pattern detection must still group
    /// errors when the raw message is null.
    /// </summary>
    public string? MessageContent { get; init; }
}

/// <summary>The structured result of a temporal pattern analysis.</summary>
public record PatternAnalysis
{
    /// <summary>Grouped failure clusters ordered by most common.</summary>
    public required IReadOnlyList<FailureCluster> FailureClusters { get; init; }

    /// <summary>High-level systemic issues spotted across all errors.</summary>
    public IReadOnlyList<string> SystemicIssues { get; init; } = Array.Empty<string>();

    /// <summary>"increasing", "stable", or "resolving".</summary>
    public string TrendDirection { get; init; } = "stable";

    /// <summary>Number of error records analysed.</summary>
    public int SampleSize { get; init; }

    /// <summary>Model-assessed confidence in the analysis (0.0–1.0).</summary>
    public double Confidence { get; init; }
}
