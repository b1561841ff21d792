namespace Belrorex.Loft.Flow;

/// <summary>
/// The typed identity of one modelled series: which interface, from which source, in
/// which standards family, for which message type. It round-trips
/// <see cref="ToString" />/<see cref="Parse" /> through a <c>|</c>-joined scope id so a
/// key can address a metric scope and back.
/// </summary>
/// <param name="InterfaceId">The configured interface id.</param>
/// <param name="Source">
/// The sending system; the aggregation bucket <see cref="UnknownSource" /> stands in for
/// a missing one.
/// </param>
/// <param name="Standard">The standards family token of the series.</param>
/// <param name="MessageClass">
/// The HL7 message-type id (e.g. <c>ADT_A01</c>) or, for FHIR, the topic class of the
/// interaction.
/// </param>
public sealed record FlowKey(string InterfaceId, string Source, string Standard, string? MessageClass)
{
    /// <summary>The aggregation-bucket stand-in for a missing source; never a persisted value.</summary>
    public const string UnknownSource = "unknown";

    /// <summary>
    /// The full scope id: <c>interface|source|standard|messageClass</c>.
    /// </summary>
    public override string ToString()
        => string.Join('|', InterfaceId, Source, Standard, MessageClass);

    /// <summary>Parse a <c>|</c>-joined scope id back into a key; null when malformed.</summary>
    public static FlowKey? Parse(string value)
    {
        // Whitespace-only input returns null before splitting, so a blank scope id never becomes a
        // key of empty fields.
        if (string.IsNullOrWhiteSpace(value)) return null;

        // The default split keeps empty entries, so "a||b|c" parses with an empty Source rather
        // than failing.
        var parts = value.Split('|');
        // Exactly four fields are required. A field that itself contains '|' produces extra parts,
        // so such a key does not parse back. A null MessageClass is written as an empty last field
        // and parses back as an empty string, not null, so the round-tripped key is not equal to
        // the original.
        return parts.Length == 4
            ? new FlowKey(parts[0], parts[1], parts[2], parts[3])
            : null;
    }
}

/// <summary>
/// The base tier: one counted cell for one <see cref="FlowKey" /> over one wall-clock
/// hour (<see cref="Hour" /> truncated to the hour).
/// </summary>
public sealed record FlowHourlyBucket
{
    public required FlowKey Key { get; init; }
    public required DateTime Hour { get; init; }
    public long MessagesProcessed { get; init; }
    public long Errors { get; init; }
    public long Successes { get; init; }
}

/// <summary>
/// The silence-rule subject: when a key was last observed and how often in total.
/// </summary>
public sealed record FlowLastSeen
{
    public required FlowKey Key { get; init; }
    public required DateTime LastSeenAt { get; init; }
    public long TotalObserved { get; init; }
}

/// <summary>A plan-vs-reality deviation for one bucket.</summary>
public sealed record FlowFinding
{
    public required FlowKey Key { get; init; }
    public required FlowFindingKind Kind { get; init; }
    public required FlowExpectation Expectation { get; init; }

    /// <summary>The wall-clock hour this finding was evaluated against.</summary>
    public required DateTime EvaluatedHour { get; init; }

    /// <summary>The observed bucket.</summary>
    public required FlowCell Cell { get; init; }

    /// <summary>Volume of message events observed in <see cref="Cell" />.</summary>
    public long ObservedVolume { get; init; }

    /// <summary>Expected volume of message events in <see cref="Cell" />'s matching bucket.</summary>
    public double ExpectedVolume { get; init; }

    /// <summary>Message events observed for this key's total volume over the covered window.</summary>
    public int CellSampleCount { get; init; }

    /// <summary>
    /// Silence only: consecutive zero buckets observed.
    /// </summary>
    public int ConsecutiveEmptyBuckets { get; init; }

    /// <summary>
    /// Silence only: the continuous gap since the last actual occurrence. Null for
    /// non-silence findings.
    /// </summary>
    public TimeSpan? SilenceDuration { get; init; }

    /// <summary>Human summary, e.g. "ADT_A01 from PAS volume deviation x9, silent 3 buckets".</summary>
    public required string Summary { get; init; }

    /// <summary>
    /// This uses the same two kinds that get a non-empty Severity, so every alertable finding has a
    /// severity and no other kind does.
    /// </summary>
    public bool IsAlertable => Kind is FlowFindingKind.Degraded or FlowFindingKind.Absent;

    /// <summary>
    /// Fixed off <see cref="Kind" /> (<c>Degraded</c>/<c>Absent</c>), never a free-form
    /// string from the caller. Empty for non-alertable kinds.
    /// </summary>
    public string Severity
        => Kind switch
        {
            FlowFindingKind.Degraded => "Warning",
            FlowFindingKind.Absent => "Critical",
            _ => string.Empty,
        };
}
