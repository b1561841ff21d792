namespace Belrorex.Loft.Anomaly;

/// <summary>
/// Owl's anomaly thresholds.  Every value carries a hardcoded default and has
/// a non-destructive tunable in <c>loft_admin_config</c> (codex retention
/// precedent - the admin table holds only the changed key), re-read each tick
/// so a change takes effect within a check interval.
/// </summary>
public record AnomalyRules
{
    /// <summary>
    /// Minimum messages a <c>(relay, service)</c> pair needs within the window
    /// before its error rate counts for anomaly (volume-threshold elements).
    /// Default 10.
    /// </summary>
    public long VolumeThresholdMinimum { get; init; } = 10;

    /// <summary>
    /// Error-rate percent above which a pair's recent window is an
    /// error-rate-above-threshold anomaly.  Default 10.
    /// </summary>
    public double ErrorRateThresholdPercent { get; init; } = 10;

    /// <summary>
    /// Minimum messages in a window for that window's error rate to count,
    /// so a single early error cannot read as a 100% anomaly.  Default 5.
    /// </summary>
    public int ErrorRateMinWindowMessages { get; init; } = 5;

    /// <summary>
    /// How long a seen pair may go without a message before it is a
    /// service-silence anomaly.  Default 15 minutes.
    /// </summary>
    public TimeSpan SilenceThreshold { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long an anomaly must stay open before it is escalated through the
    /// escalation-channels hooks.  Default 15 minutes.
    /// </summary>
    public TimeSpan EscalationThreshold { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Escalation sinks.  Slope sinks are <c>teams:&lt;url&gt;</c>,
    /// <c>slack:&lt;url&gt;</c>, <c>email:&lt;address&gt;</c> (forward toward
    /// the Vault), <c>log</c> (structured log).  Empty keeps escalation silent.
    /// Default empty.
    /// </summary>
    public IReadOnlyList<string> EscalationChannels { get; init; } = new List<string>();

    /// <summary>
    /// Number of finalised aggregate buckets Owl evaluates - the "recent
    /// window" of its pattern store, and the grace-default rule source.
    /// Default 60 (one hour at the one-minute bucket grain).
    /// </summary>
    public int WindowMinutes { get; init; } = 60;
}
