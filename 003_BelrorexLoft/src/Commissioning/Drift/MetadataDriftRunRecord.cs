using System.Text.Json.Serialization;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>The persisted record of one drift sweep for one commission.</summary>
public sealed record MetadataDriftRunRecord
{
    /// <summary>The commission the sweep was attempted for.</summary>
    public required string CommissionId { get; init; }

    /// <summary>Why the sweep concluded as it did (see <see cref="MetadataDriftRunOutcome"/>).</summary>
    public required MetadataDriftRunOutcome Outcome { get; init; }

    /// <summary>When the attempt was made, whether it ran or was skipped.</summary>
    public required DateTimeOffset AttemptedAtUtc { get; init; }

    /// <summary>Why a denied schedule denied; null when a sweep ran.</summary>
    public string? ScheduleCode { get; init; }

    /// <summary>The denied schedule's detail; empty when a sweep ran.</summary>
    public required string ScheduleDetail { get; init; }

    /// <summary>When the schedule next allows a sweep, when it denied on dwell; null when it ran or denied for any other reason.</summary>
    public DateTimeOffset? NextEligibleAtUtc { get; init; }

    /// <summary>The sweep result, or null when the attempt was skipped.</summary>
    public MetadataDriftSweep? Sweep { get; init; }

    /// <summary>Recorded sweeps whose ordered local change projection has not completed; empty for an already-current queue.</summary>
    public IReadOnlyList<MetadataDriftSweep> PendingChangeProjections { get; init; } = Array.Empty<MetadataDriftSweep>();

    /// <summary>The sweep alerts; empty when a sweep skipped.</summary>
    [JsonIgnore]
    public IReadOnlyList<MetadataDriftAlert> Alerts => Sweep?.Alerts ?? Array.Empty<MetadataDriftAlert>();

    /// <summary>The sweep areas that stayed unestablished; a standing condition, not an alertable event. Pending change projections add one further limit.</summary>
    [JsonIgnore]
    public IReadOnlyList<MetadataDriftLimit> Limits => PendingChangeProjections.Count == 0
        ? Sweep?.Limits ?? Array.Empty<MetadataDriftLimit>()
        : [.. Sweep?.Limits ?? Array.Empty<MetadataDriftLimit>(),
            new MetadataDriftLimit(
                "LOFT_CHANGE_PROJECTION_PENDING",
                $"{PendingChangeProjections.Count} recorded sweep(s) await ordered local change projection; no new endpoint check is needed to replay them.")];

    /// <summary>How many of the sweep's alerts are breaking.</summary>
    [JsonIgnore]
    public int BreakingCount => Alerts.Count(alert => alert.Classification == MetadataDriftClassification.Breaking);

    /// <summary>How many of the sweep's alerts are benign.</summary>
    [JsonIgnore]
    public int BenignCount => Alerts.Count(alert => alert.Classification == MetadataDriftClassification.Benign);

    /// <summary>Serializes the record into its persisted form; <see cref="FromJson"/> reads it back.</summary>
    public string ToJson() => MetadataDriftJson.Serialize(this);

    /// <summary>Parses a persisted record back into its value.</summary>
    public static MetadataDriftRunRecord FromJson(string json) => MetadataDriftJson.Deserialize<MetadataDriftRunRecord>(json);
}

/// <summary>One commission paired with its drift record, when a sweep has ever concluded for it.</summary>
public sealed record LoftDriftStatus(LoftCommission Commission, MetadataDriftRunRecord? LastRun);
