using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Target-supplied description of an HL7v2 interface.
/// The adapter dispatches dynamically — it holds no per-drugset code — and
/// consults this to (a) correlate the messages of a business process and
/// (b) expose the interface contract and its conformance relative to the
/// InterfaceContract specification. Hl7v2 can ingest any interface userland has
/// a definition for.
/// </summary>
public record InterfaceDefinition
{
    /// <summary>Stable interface identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Interface format. Reserved; HL7v2 for now.</summary>
    public string Format { get; init; } = "hl7v2";

    /// <summary>Human description (carried verbatim in the contract doc).</summary>
    public string? Description { get; init; }

    /// <summary>Definition version; baked into raised events for replay safety.</summary>
    public string Version { get; init; } = "v1";

    /// <summary>Key extraction for correlating this interface's messages.</summary>
    public CorrelationKeySpec Correlation { get; init; } = CorrelationKeySpec.DefaultHl7V2;

    /// <summary>Contract state-machine options — learning threshold, auto-propose, etc.</summary>
    public InterfaceContractOptions Contract { get; init; } = new();
}

/// <summary>
/// Configuration for the per-interface contract state machine
/// (learning → proposed → locked → deprecated).
/// </summary>
public record InterfaceContractOptions
{
    /// <summary>
    /// Observation count before flipping Learning → Proposed. Default 500 — enough
    /// traffic to surface the realistic-variability long tail. Set low for
    /// synthetic test interfaces where ~50 hand-crafted messages should be
    /// enough to make a decision; set high for production-shaped traffic
    /// where you want to see the long tail of variability before approving.
    /// </summary>
    public int LearningThreshold { get; init; } = 500;

    /// <summary>
    /// When false, the contract stays in Learning indefinitely; the agent
    /// (or an operator CLI) must explicitly count + propose. When true
    /// (default), Learning auto-flips to Proposed at the threshold.
    /// </summary>
    public bool AutoPropose { get; init; } = true;

    /// <summary>
    /// Optional list of segments expected at set cardinality (e.g.
    /// ["PID", "PV1", "OBX"]). Empty = no cardinality enforcement
    /// (the contract emitter still tracks observed segment counts and
    /// flags new-segment-appearing-in-Proposed as conformance errors).
    /// </summary>
    public List<string> ZSegmentsExpected { get; init; } = new();
}
