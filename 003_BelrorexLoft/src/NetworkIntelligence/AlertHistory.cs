using System;
using System.Collections.Generic;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// One row of the per-interface alert history. Carries the moment the
/// alert fired, its severity, its alert kind, the message type that
/// produced the alert, and a summary string.
/// </summary>
public sealed record AlertHistoryEntry(
    DateTime Timestamp,
    string Severity,
    string AlertKind,
    string? MessageType,
    string Summary);

/// <summary>
/// Per-kind episode count for an interface.
/// </summary>
public sealed record AlertKindCount(
    string AlertKind,
    int Episodes);

/// <summary>
/// Per-interface rollup of alert history. Carries the alert list, the
/// per-kind episode counts, the message volume the interface saw in the
/// window, and the alert rate per 1,000 messages, which may be absent.
/// </summary>
public sealed record InterfaceAlertHistory(
    string InterfaceId,
    string? Group,
    IReadOnlyList<AlertHistoryEntry> Alerts,
    IReadOnlyList<AlertKindCount> EpisodesByKind,
    long MessagesInWindow,
    double? AlertsPerThousandMessages);

/// <summary>
/// Top-level alert history envelope: the analytics window, one
/// <see cref="InterfaceAlertHistory"/> entry per interface, and the
/// provenance of the metrics involved.
/// </summary>
public sealed record AlertHistoryReport(
    AnalyticsWindow Window,
    IReadOnlyList<InterfaceAlertHistory> Interfaces,
    IReadOnlyList<MetricProvenance> Provenance);
