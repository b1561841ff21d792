using System.Text.Json.Serialization;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One commissioning-time assertion that the fleet's published metadata
/// contradicts: an expected anchor the family document does not back up,
/// or — the bad case — the same value going elsewhere after the site was
/// commissioned.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Classification"/> is what tells the two apart. A
/// <see cref="MetadataDriftClassification.Drift"/> alert means the lookup
/// anchor the site first agreed to has been replaced, removed or
/// invalidated at a later capture: whatever verified it then no longer
/// holds, and readiness is withdrawn until the change is acknowledged. A
/// <see cref="MetadataDriftClassification.Contradiction"/> means the
/// declared family asserts the anchor and the current capture does not —
/// or does not carry it at all (table absent, channel unresolved) where a
/// conforming capture of the same width would. Either way the capture stays
/// and is read with a caveat; a vanished anchor becomes a
/// <c>MetadataUnknown</c> bind on Evaluate's diagnostics channel, never a
/// fabricated "no issue".
/// </para>
/// <para>
/// Only the assertion status and the channel reading change before the
/// promotion gate runs, so this shape never constructs a loft
/// <c>CommissioningRejectionReason</c> and never rewrites history.
/// </para>
/// </remarks>
public sealed record MetadataDriftAlert
{
    /// <summary>
    /// Required, as are EndpointId, Family, Signal and Classification. These are the five inputs
    /// that Fingerprint's summary lists for the hash.
    /// </summary>
    public required string CommissionId { get; init; }

    /// <summary>
    /// Part of the same fingerprint inputs. An alert for another endpoint on the same commission is
    /// a separate alert with its own repeat count.
    /// </summary>
    public required string EndpointId { get; init; }

    /// <summary>The declared, exact family whose assertion was contradicted.</summary>
    public required string Family { get; init; }

    /// <summary>
    /// The localization or PICS token the contradiction is for; null when
    /// the family document itself was the witness.
    /// </summary>
    public required string Signal { get; init; }

    /// <summary>
    /// This is the only field that separates drift from contradiction. Severity is set on its own,
    /// and nothing in this record derives one from the other.
    /// </summary>
    public required MetadataDriftClassification Classification { get; init; }

    public required CommissionedAssertionSeverity Severity { get; init; }

    public required string Summary { get; init; }

    /// <summary>
    /// Optional. An initializer that omits it leaves it null, so readers must handle a missing
    /// subject.
    /// </summary>
    public string Subject { get; init; }

    /// <summary>What the family asserted before the change; null for a missing anchor.</summary>
    public string PriorValue { get; init; }

    /// <summary>
    /// What the capture carries now; null when the anchor is gone. Echoed
    /// back from the capture exactly as received, never normalized.
    /// </summary>
    public string CurrentValue { get; init; }

    /// <summary>Every assertion citation the re-check ran against this signal.</summary>
    public required IReadOnlyList<DriftAssertionCitation> Assertions { get; init; }

    /// <summary>
    /// A single citation, whereas Assertions holds every citation the re-check ran.
    /// </summary>
    public required DriftEvidenceCitation Evidence { get; init; }

    public required string Owner { get; init; }

    /// <summary>
    /// Required alongside Owner, so every alert names someone to reach. EscalationContact below may
    /// still be null.
    /// </summary>
    public required string Contact { get; init; }

    public string EscalationContact { get; init; }

    /// <summary>
    /// Expected to carry a zero offset, per the name. DateTimeOffset keeps whatever offset it is
    /// given.
    /// </summary>
    public required DateTimeOffset DetectedAtUtc { get; init; }

    /// <summary>Stable hash over commission + endpoint + family + signal + classification.</summary>
    public required string Fingerprint { get; init; }

    /// <summary>
    /// How many earlier identical sweeps this alert repeats; zero on a
    /// first contradiction. The evaluator emits one alert per contradiction
    /// per device per sweep, so a standing vendor quirk reappears every
    /// sweep with this counter climbing — one vanished capture is one
    /// contradiction. Recovery clears the count.
    /// </summary>
    public int SuppressedRepeats { get; init; }
}
