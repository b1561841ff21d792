using Belrorex.Core.Generation.Types;

namespace Belrorex.Core.Generation;

/// <summary>
/// How synthetic messages are generated: the seed and clock that make a run repeatable, the HL7
/// version, the patients' age band, how often segments appear and which values are pinned.
/// </summary>
public sealed record GenerationOptions
{
    /// <summary>The random seed; null draws one (see <see cref="GenerationDeterminism.ResolveRun"/>).</summary>
    public int? Seed { get; init; }

    /// <summary>The clock the run's dates are drawn around; null is now.</summary>
    public DateTimeOffset? AsOf { get; init; }

    /// <summary>The HL7 version written to MSH-12.</summary>
    public string Hl7Version { get; init; } = "2.3";

    /// <summary>True when the caller chose the version, so a vendor profile does not replace it.</summary>
    public bool Hl7VersionExplicit { get; init; }

    public PatientType Type { get; init; } = PatientType.Adult;

    /// <summary>Segment code → chance (0 to 1) that an optional segment is present.</summary>
    public Dictionary<string, double>? SegmentProbabilities { get; init; }

    /// <summary>Segment code → how many times a present repeating segment occurs.</summary>
    public Dictionary<string, int>? SegmentRepeatCounts { get; init; }

    /// <summary>The lock session whose values are pinned; resolved by the lock session service.</summary>
    public string? LockSessionName { get; init; }

    /// <summary>Values pinned for this run only.</summary>
    public List<AdhocLockedValue>? AdhocLockedValues { get; init; }

    /// <summary>Field path → value a vendor profile sets; pinned values win over these.</summary>
    public Dictionary<string, string>? FieldDefaults { get; init; }

    /// <summary>
    /// True when the messages of one call tell one patient's story in sequence (the same patient
    /// and visit), rather than one patient each.
    /// </summary>
    public bool IsCohortSequence { get; init; }
}
