namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Decides whether telemetry may be sent.
/// </summary>
public interface ITelemetryConsentResolver
{
    /// <summary>True when an event may be sent.</summary>
    bool IsEnabled(TelemetryConsentInputs inputs);
}
