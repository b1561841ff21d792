/*
 * Immutable generation request whose defaults ask for one HL7 ADT^A01 message; optional fields set
 * version, seed, lock session values, vendor, patient type and per-segment tuning.
 */
namespace Belrorex.Bridge.Contracts;

public record GenerateRequest
{
    public string MessageType { get; init; } = "ADT^A01";
    public string Standard { get; init; } = "hl7";
    public int Count { get; init; } = 1;
    public string? Hl7Version { get; init; }
    public int? Seed { get; init; }
    public string? LockSessionName { get; init; }
    public List<LockedValueDto>? LockedValues { get; init; }
    public string? Vendor { get; init; }
    public string? PatientType { get; init; }

    /// <summary>
    /// Per-segment probabilities keyed by string; null when the caller supplies none.
    /// </summary>
    public IReadOnlyDictionary<string, double>? SegmentProbabilities { get; init; }

    /// <summary>Optional target repeat counts for repeatable segments.</summary>
    public IReadOnlyDictionary<string, int>? SegmentRepeatCounts { get; init; }
}
