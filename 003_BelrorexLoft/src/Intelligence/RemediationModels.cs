using Belrorex.Loft.AI;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// The output of one remediation generation or retrieval operation.
/// Either produced by Belrorex.AI for a first encounter, or retrieved
/// from the library for a repeated fingerprint.
/// </summary>
public record RemediationResult
{
    /// <summary>Unique identifier for this remediation entry.</summary>
    public required string RemediationId { get; init; }

    /// <summary>The fingerprint key this entry applies to.</summary>
    public required string FingerprintKey { get; init; }

    /// <summary>The interface this entry applies to.</summary>
    public required string InterfaceId { get; init; }

    /// <summary>
    /// A plain-language explanation of the failure in non-technical terms.
    /// Suitable for an operator who does not read HL7.
    /// </summary>
    public required string Explanation { get; init; }

    /// <summary>
    /// A best-effort identification of the likely root cause.
    /// Belrorex is not authoritative about external system behaviour —
    /// this is a hypothesis, not a diagnosis.
    /// </summary>
    public required string LikelyRootCause { get; init; }

    /// <summary>
    /// Recommended remediation steps in priority order.
    /// Each step is actionable and specific enough to implement.
    /// </summary>
    public required IReadOnlyList<string> RecommendedSteps { get; init; }

    /// <summary>
    /// HL7 specification references relevant to this failure.
    /// Section and table numbers where applicable.
    /// </summary>
    public required IReadOnlyList<string> Hl7SpecReferences { get; init; }

    /// <summary>
    /// Confidence score in the range 0.0 to 1.0.
    /// Higher scores indicate the remediation was retrieved from a
    /// knowledge-base match or seeded source rather than AI generation.
    /// </summary>
    public required double Confidence { get; init; }

    /// <summary>
    /// Whether this result was produced by AI generation (true) or
    /// retrieved from the remediation library (false).
    /// </summary>
    public required bool AiEnriched { get; init; }

    /// <summary>When this remediation was generated or last validated.</summary>
    public required DateTime GeneratedAt { get; init; }

    /// <summary>Token usage for AI-generated remediations. Null for library retrievals.</summary>
    public TokenUsageRecord? TokenUsage { get; init; }
}

/// <summary>
/// Context passed to the Belrorex.AI remediation prompt.
/// </summary>
public record RemediationContext
{
    /// <summary>The interface this remediation is for.</summary>
    public string? InterfaceName { get; init; }

    /// <summary>
    /// Representative raw message samples from the failure.
    /// Sent to Belrorex.AI as part of the ContentSnippets.
    /// </summary>
    public IReadOnlyList<string> SampleMessages { get; init; } = [];

    /// <summary>
    /// The vendor profile identifier for this interface, if one is loaded.
    /// Gives Belrorex.AI context about the originating system.
    /// </summary>
    public string? VendorProfile { get; init; }

    /// <summary>The HL7 message type from the failure record.</summary>
    public string? MessageType { get; init; }
}

/// <summary>
/// Query parameters for retrieving remediation history.
/// </summary>
public record RemediationQuery
{
    /// <summary>Filter to a specific interface. Null returns all interfaces.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Filter to a specific fingerprint key.</summary>
    public string? FingerprintKey { get; init; }

    /// <summary>Filter to AI-enriched or library-retrieved results only.</summary>
    public bool? AiEnriched { get; init; }

    /// <summary>Filter results generated on or after this time.</summary>
    public DateTime? FromTime { get; init; }

    /// <summary>Filter results generated on or before this time.</summary>
    public DateTime? ToTime { get; init; }

    /// <summary>Maximum number of results to return. Default is 50.</summary>
    public int Limit { get; init; } = 50;

    /// <summary>Offset for pagination.</summary>
    public int Offset { get; init; }
}
