namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Which envelope, and which captured observations, a drift event cites as
/// the evidence behind its evaluation.
/// </summary>
public sealed record DriftEvidenceCitation
{
    /// <summary>Identifier of the envelope the event was evaluated against.</summary>
    public required string EnvelopeId { get; init; }

    /// <summary>SHA256 of the stored envelope.</summary>
    public required string EnvelopeSha256 { get; init; }

    /// <summary>When the envelope's evidence was captured.</summary>
    public required DateTimeOffset EnvelopeCapturedAtUtc { get; init; }

    /// <summary>When the baseline observation was captured.</summary>
    public required DateTimeOffset BaselineObservedAtUtc { get; init; }

    /// <summary>
    /// When the current observation that was compared against the envelope
    /// was captured.
    /// </summary>
    public required DateTimeOffset CurrentObservedAtUtc { get; init; }
}
