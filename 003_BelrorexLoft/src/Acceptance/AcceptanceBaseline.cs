namespace Belrorex.Loft.Acceptance;

/// <summary>
/// A learned in-family acceptance baseline for one key: the mean and
/// variability of historical rejection rate and acknowledgement latency, plus
/// how many usable hours back it. This is what later capacity work tunes
/// against. Verdict 011: learn it, do not hand-wave it.
/// </summary>
public sealed record AcceptanceBaseline
{
    /// <summary>The acceptance key this baseline describes.</summary>
    public required AcceptanceKey Key { get; init; }

    /// <summary>Mean per-hour rejection rate over usable hours.</summary>
    public double MeanRejectionRate { get; init; }

    /// <summary>Sample standard deviation of the per-hour rejection rate; 0 with one or zero usable hours.</summary>
    public double RejectionRateStdDev { get; init; }

    /// <summary>Usable hours that answered at least once.</summary>
    public int AnsweredHours { get; init; }

    /// <summary>Total answers over those usable hours.</summary>
    public long AnsweredTotal { get; init; }

    /// <summary>Mean per-hour median acknowledgement latency, milliseconds.</summary>
    public double MeanLatencyMs { get; init; }

    /// <summary>Sample standard deviation of per-hour median latency; 0 with one or zero usable hours.</summary>
    public double LatencyStdDevMs { get; init; }

    /// <summary>Usable hours with at least one latency observation.</summary>
    public int LatencyHours { get; init; }

    /// <summary>
    /// Whether enough usable answered hours exist to trust the rejection-rate
    /// mean — the 011 rule 2 floor.
    /// </summary>
    /// <returns>True when AnsweredHours reaches the Verdict-011 minimum baseline window.</returns>
    public bool HasRejectionBaseline(AcceptanceRules rules) =>
        AnsweredHours >= rules.MinimumBaselineHours;

    /// <summary>
    /// Whether enough usable latency-bearing hours exist to trust the
    /// latency mean — the same 011 rule 2 floor, separate because hours
    /// with zero acknowledged sends carry no latency evidence.
    /// </summary>
    /// <returns>True when LatencyHours reaches the Verdict-011 minimum baseline window.</returns>
    public bool HasLatencyBaseline(AcceptanceRules rules) =>
        LatencyHours >= rules.MinimumBaselineHours;
}
