namespace Belrorex.Loft.Deployment;

/// <summary>
/// One record per switch of the observability profile: the profile it came from, the profile it
/// went to, when it happened and, optionally, why.
/// </summary>
public sealed record ObservabilityProfileSwitch(
    ObservabilityProfile From,
    ObservabilityProfile To,
    DateTimeOffset At,
    string Reason = null);
