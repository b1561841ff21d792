/*
 * Positional records that describe drift within an analytics window for one interface, message
 * type and group, with new tokens, alerts, muted leaves and provenance.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// One token at a field path, with when it was first seen and how often.
/// </summary>
public sealed record class DriftTimelineEntry(
    string FieldPath,
    char Kind,
    string Token,
    DateTime FirstSeen,
    int OccurrenceCount);

public sealed record class DriftAlertEntry(
    DateTime Timestamp,
    string Severity,
    string Summary);

public sealed record class MutedLeaf(
    string FieldPath,
    char Kind,
    int DistinctTokens);

/// <summary>
/// The per-thousand rate is nullable, so a report can carry no rate at all.
/// </summary>
public sealed record class DriftTimelineReport(
    string InterfaceId,
    string MessageType,
    string Group,
    AnalyticsWindow Window,
    IReadOnlyList<DriftTimelineEntry> NewTokens,
    IReadOnlyList<DriftAlertEntry> DriftAlerts,
    IReadOnlyList<MutedLeaf> MutedLeaves,
    int NewPatternCount,
    long MessagesInWindow,
    double? NewPatternsPerThousandMessages,
    int BucketMessageCount,
    IReadOnlyList<MetricProvenance> Provenance);
