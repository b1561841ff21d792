namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>
/// The state one de-identification run carries from message to message, so that one original
/// value always gets the same pseudonym and all dates move by the same shift. Not thread-safe.
/// </summary>
public sealed class DeIdentificationContext
{
    /// <summary>Salt of the value fingerprints.</summary>
    public required string Salt { get; init; }

    /// <summary>How far dates are moved; zero leaves them as they are.</summary>
    public TimeSpan DateShift { get; init; }

    /// <summary>Fingerprint of an original value → the pseudonym it was given.</summary>
    public Dictionary<string, string> FingerprintMap { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Fingerprints of the original values seen so far.</summary>
    public HashSet<string> ProcessedFingerprints { get; init; } = new(StringComparer.Ordinal);

    /// <summary>The number the next pseudonym gets; starts at 1.</summary>
    public int SequenceCounter { get; set; } = 1;

    /// <summary>Location (e.g. <c>PID.5</c> or <c>Patient.name</c>) → the last action taken there.</summary>
    public Dictionary<string, DeIdentificationAction> AuditTrail { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Every replacement value handed out, so a pseudonym is never treated as an original.</summary>
    public HashSet<string> EmittedValues { get; init; } = new(StringComparer.Ordinal);

    /// <summary>True once free text (notes, narratives) has been redacted in this run.</summary>
    public bool ContainsFreeText { get; private set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Records that free text was redacted in this run.</summary>
    public void MarkFreeTextProcessed() => ContainsFreeText = true;
}
