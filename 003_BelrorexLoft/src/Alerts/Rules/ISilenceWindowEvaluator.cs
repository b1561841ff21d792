using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Evaluates whether an alert should be suppressed based on configured silence windows.
/// </summary>
public interface ISilenceWindowEvaluator
{
    /// <summary>
    /// Returns true if the given interface and severity should be silenced right now.
    /// </summary>
    bool IsSilenced(string interfaceId, string severity, DateTimeOffset? atTime = null);

    /// <summary>
    /// Loads silence window definitions (called on config reload).
    /// </summary>
    void LoadWindows(IReadOnlyList<SilenceWindowDefinition> windows);
}
