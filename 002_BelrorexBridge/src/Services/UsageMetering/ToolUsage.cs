using Belrorex.Core.Services.Telemetry;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Central gate for tool_usage. Re-reads consent on every call, so flipping it off
/// stops capture on the next call without a restart.
/// </summary>
public sealed class ConsentToolUsageGate : IToolUsageConsentGate
{
    /// <summary>
    /// Consent is read on every call and never cached here.
    /// </summary>
    private readonly IConsentManager _consent;

    /// <summary>Initializes the gate with the shared <see cref="IConsentManager"/>.</summary>
    public ConsentToolUsageGate(IConsentManager consent) => _consent = consent;

    /// <summary>
    /// True only when <see cref="IConsentManager.HasExplicitConsentAsync"/> is true
    /// AND the resolved level is Full.
    /// </summary>
    public async Task<bool> IsEnabledAsync()
    {
        // Explicit consent is checked first, so the level is never read, and cannot enable
        // capture, without it.
        if (!await _consent.HasExplicitConsentAsync())
            return false;

        var level = await _consent.GetConsentedLevelAsync();
        // Any level other than Full returns false, including lower levels the user did consent to.
        return level == TelemetryLevel.Full;
    }
}

/// <summary>Identity boundary for one tool lifecycle row.</summary>
/// <param name="SessionId">Project session id.</param>
/// <param name="ToolName">Declared tool name.</param>
/// <param name="Kind">Lifecycle kind of the row.</param>
/// <param name="Outcome">Outcome recorded for the row.</param>
public readonly record struct ToolUsageEvent(
    string SessionId,
    string ToolName,
    string Kind,
    string Outcome
);

/// <summary>
/// One tool's global reach: distinct project sessions that called it versus all
/// distinct sessions in the window.
/// </summary>
/// <param name="ToolName">Tool identifier exactly as serialized in tool_calls.</param>
/// <param name="SessionsCalling">Distinct sessions that called the tool.</param>
/// <param name="TotalSessions">Total distinct sessions in the window.</param>
/// <param name="Reach">Ratio of calling sessions to total sessions.</param>
public record ToolReach(string ToolName, long SessionsCalling, long TotalSessions, double Reach);
