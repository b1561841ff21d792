namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The evidence envelope a commissioned artifact was graded from.
/// </summary>
public sealed record CommissionedEvidenceAnchor
{
    /// <summary>The envelope's identifier.</summary>
    public required string EnvelopeId { get; init; }

    /// <summary>SHA-256 of the stored envelope, lowercase hex.</summary>
    public required string Sha256 { get; init; }

    /// <summary>When the envelope's evidence was captured.</summary>
    public required DateTimeOffset CapturedAtUtc { get; init; }
}
