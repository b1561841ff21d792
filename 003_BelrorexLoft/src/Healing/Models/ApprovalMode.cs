namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Controls how proposed healing rules are approved and activated in production.
/// </summary>
public enum ApprovalMode
{
    /// <summary>
    /// One-click human approval required. A human must click "Approve" before
    /// a proposed rule transitions to Active state.
    /// This is the default and recommended mode until supervised tuning is complete.
    /// </summary>
    OneClick,

    /// <summary>
    /// Automatically approves healing rules that pass safety thresholds.
    /// Still subject to circuit breaker, review window, and monitoring.
    /// Use only after sufficient supervised tuning with OneClick approval.
    /// </summary>
    Autonomous
}
