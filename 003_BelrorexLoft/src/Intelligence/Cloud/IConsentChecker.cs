namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Interface for checking telemetry transmission consent state.
/// </summary>
public interface IConsentChecker
{
    /// <summary>
    /// Gets whether telemetry transmission is enabled for this installation.
    /// </summary>
    bool IsTransmissionEnabled { get; }
}
