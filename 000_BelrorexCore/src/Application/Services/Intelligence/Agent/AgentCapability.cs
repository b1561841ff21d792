using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// Decides whether the active provider can run the agent, from the capability test record stored on
/// its settings: native tool calling is capable, prompted tool calling is capable but degraded, an
/// unavailable provider is not capable. Without a record, or with a stale one, the test must be run.
/// </summary>
public static class AgentCapability
{
    /// <summary>The verdict for the active provider of <paramref name="configuration"/> at <paramref name="now"/> (default: the current time).</summary>
    public static AgentCapabilityVerdict Evaluate(AIProviderConfiguration configuration, DateTimeOffset? now = null)
    {
        var settings = configuration.ActiveSettings;
        if (settings is null || string.IsNullOrWhiteSpace(settings.Endpoint))
        {
            return new AgentCapabilityVerdict
            {
                Capable = false,
                Degraded = false,
                Reason = "No AI provider is configured.",
                Evidence = AgentCapabilityEvidence.NoReport,
            };
        }

        var probe = settings.CapabilityProbe;
        if (probe is null)
        {
            return new AgentCapabilityVerdict
            {
                Capable = false,
                Degraded = false,
                Reason = $"Run the capability test of '{configuration.ActiveProvider}' before the agent uses it.",
                Evidence = AgentCapabilityEvidence.NoReport,
                ProbeRequired = true,
            };
        }

        var stale = probe.IsStaleFor(settings, now ?? DateTimeOffset.UtcNow);
        var (capable, degraded, reason) = probe.Grade switch
        {
            ProbeGrade.Native => (true, false, "The provider calls tools natively."),
            ProbeGrade.Prompted => (true, true, "The provider answers without native tool calls; tools are prompted."),
            _ => (false, false, "The provider did not answer the capability test."),
        };
        return new AgentCapabilityVerdict
        {
            Capable = capable,
            Degraded = degraded,
            Reason = stale ? reason + " The test record is stale; run the capability test again." : reason,
            Evidence = stale ? AgentCapabilityEvidence.Stale : AgentCapabilityEvidence.Probe,
            ProbeRequired = stale,
            ProbeGrade = probe.Grade,
            ProbedAt = probe.ProbedAt,
        };
    }
}

/// <summary>The agent capability verdict of a provider.</summary>
public sealed record AgentCapabilityVerdict
{
    public required bool Capable { get; init; }
    public required bool Degraded { get; init; }
    public required string Reason { get; init; }
    public required AgentCapabilityEvidence Evidence { get; init; }
    public bool ProbeRequired { get; init; }
    public ProbeGrade? ProbeGrade { get; init; }
    public DateTimeOffset? ProbedAt { get; init; }
}

/// <summary>What a verdict rests on: no test record, a fresh one, or a stale one.</summary>
public enum AgentCapabilityEvidence
{
    NoReport,
    Probe,
    Stale
}
