namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// One bucketed throughput point for an interface system: the messages processed in that
/// bucket with the error/success split. Error rate is deliberately NOT carried per point —
/// per-interface error rate is not honestly computable at a per-interface grain (see the
/// <c>network.error_rate_per_interface_percent</c> register row), so per-bucket rate is not
/// signed in. Only the honest per-point components are.
/// </summary>
public sealed record ThroughputPoint(
    DateTime Bucket,
    long MessagesProcessed,
    long Errors,
    long Successes);

/// <summary>
/// Bucketed throughput for one interface system, carrying the window's total messages, the
/// window's error rate as an explicit per-share percentage, the validation-mode tag, and
/// the traffic-vs-window hour accounting so an empty minority of idle buckets is not
/// over-claimed as real traffic.
/// </summary>
public sealed record InterfaceThroughput(
    string InterfaceId,
    string Group,
    IReadOnlyList<ThroughputPoint> Points,
    long TotalMessages,
    long TotalErrors,
    /// <summary>
    /// The window's error share as an explicit per-share percentage (0-100), NOT a
    /// per-interface rate and not a top-level gauge — see the register row and the
    /// contract's window-scoping enforcement point.
    /// </summary>
    double ErrorRatePercent,
    /// <summary>
    /// The validation-mode label for this interface over the window, resolved from
    /// <c>logistics.validation_results</c>; a non-ACK result is T3-derived (absent in T1),
    /// kept as a text state field, never a chart value.
    /// </summary>
    string ValidationMode,
    /// <summary>
    /// How many of the window's hourly buckets carried any audited traffic — the traffic-
    /// hours side of the traffic-vs-idle-hours split (see the register row).
    /// </summary>
    int HoursWithTraffic,
    /// <summary>The total hourly buckets in the window — the denominator for HoursWithTraffic.</summary>
    int HoursInWindow);
