namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Lifecycle status of a deviation fingerprint.
/// </summary>
public enum FingerprintStatus
{
    /// <summary>
    /// Newly created, awaiting processing or verification.
    /// </summary>
    Open,

    /// <summary>
    /// Resolved or deemed non-actionable after monitoring window.
    /// </summary>
    Closed,

    /// <summary>
    /// Temporarily suppressed from active monitoring.
    /// </summary>
    Suppressed
}
