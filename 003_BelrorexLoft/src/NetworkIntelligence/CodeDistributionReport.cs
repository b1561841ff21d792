using System;
using System.Collections.Generic;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Distribution of code values observed for one interface, message type
/// and field path. It carries the distribution entries, the total count of
/// occurrences, the number of distinct codes, whether the token cap was
/// reached, when learning started, and the provenance of the metric.
/// </summary>
public sealed record CodeDistributionReport(
    string InterfaceId,
    string MessageType,
    string? Group,
    string FieldPath,
    IReadOnlyList<CodeDistributionEntry> Entries,
    long TotalOccurrences,
    int DistinctCodes,
    bool AtTokenCap,
    DateTime? LearningStartedAt,
    MetricProvenance Provenance);
