namespace Belrorex.Loft.Commissioning.Health;

/// <summary>Health view of one prior-auth stage: reachability, outcome counts and median latency.</summary>
public sealed record PriorAuthStageHealth(
    PriorAuthStage Stage, bool Reachable, int ObservedCount = 0, int PendedCount = 0, int DeniedCount = 0, int ApprovedCount = 0, int ErrorCount = 0,
    TimeSpan MedianLatency = default);

/// <summary>Baseline denial and error rates the checks compare against.</summary>
public sealed record PriorAuthBaseline(double DenialRate, double ErrorRate);

/// <summary>Whether a coverage probe may run now, with the limit that applies.</summary>
public sealed record ProbeAdmission(bool Permitted, LoftCoverageLimit Limit);
