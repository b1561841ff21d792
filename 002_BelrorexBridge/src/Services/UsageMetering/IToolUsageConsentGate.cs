namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Decides whether MCP tool-usage counters may be recorded.
/// </summary>
public interface IToolUsageConsentGate
{
    /// <summary>True when the user's consent allows recording.</summary>
    Task<bool> IsEnabledAsync();
}
