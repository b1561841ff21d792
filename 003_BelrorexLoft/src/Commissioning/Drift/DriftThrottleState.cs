/*
 * Holds per-commission throttle state as a versioned record of fingerprint entries, each with its
 * last report time and counts, round-tripped through MetadataDriftJson; DriftThrottleDecision
 * pairs a report flag with a suppressed-repeat count.
 */
namespace Belrorex.Loft.Commissioning.Drift;

public sealed record DriftThrottleEntry
{
    public required string Fingerprint { get; init; }

    public required DateTimeOffset LastReportedAtUtc { get; init; }

    public required int ReportCount { get; init; }

    public required int SuppressedSinceLastReport { get; init; }
}

public sealed record DriftThrottleState
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to 1 unless an initializer sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string CommissionId { get; init; }
    /// <summary>
    /// Empty when no initializer sets it.
    /// </summary>
    public IReadOnlyList<DriftThrottleEntry> Entries { get; init; } = Array.Empty<DriftThrottleEntry>();

    public string ToJson() => MetadataDriftJson.Serialize(this);

    public static DriftThrottleState FromJson(string json) => MetadataDriftJson.Deserialize<DriftThrottleState>(json);
}

public readonly record struct DriftThrottleDecision(bool Report, int SuppressedRepeats);
