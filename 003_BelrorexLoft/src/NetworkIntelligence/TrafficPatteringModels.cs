/*
 * Immutable records that carry traffic analytics results: throughput, hour-of-day profiles and
 * message-type mix, each grouping per-interface rows with provenance.
 */
namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Holds a list of provenance entries, whereas the diurnal and message-mix reports hold a single
/// one.
/// </summary>
public sealed record ThroughputReport(
    AnalyticsWindow Window,
    IReadOnlyList<InterfaceThroughput> Interfaces,
    IReadOnlyList<MetricProvenance> Provenance);

public sealed record DiurnalCell(
    int HourOfDay,
    double AverageMessages,
    int DaysObserved);

/// <summary>
/// DaysObserved is a separate field here and on each cell, so the two counts are not tied together.
/// </summary>
public sealed record InterfaceDiurnalProfile(
    string InterfaceId,
    string? Group,
    IReadOnlyList<DiurnalCell> Cells,
    int DaysObserved,
    bool HasSufficientHistory);

public sealed record DiurnalReport(
    AnalyticsWindow Window,
    IReadOnlyList<InterfaceDiurnalProfile> Interfaces,
    MetricProvenance Provenance);

public sealed record MessageMixEntry(
    string MessageType,
    long MessageCount,
    double SharePercent);

public sealed record InterfaceMessageMix(
    string InterfaceId,
    string? Group,
    IReadOnlyList<MessageMixEntry> Entries,
    long TotalMessages,
    DateTime? LearningStartedAt);

/// <summary>
/// Has no analytics window; the only timing per interface is the nullable LearningStartedAt.
/// </summary>
public sealed record MessageMixReport(
    IReadOnlyList<InterfaceMessageMix> Interfaces,
    MetricProvenance Provenance);
