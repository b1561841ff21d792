using Belrorex.Loft.Data;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Requeue item for the remediation worker queue.
/// </summary>
public record RemediationQueueItem
{
    public required DeviationFingerprint Fingerprint { get; init; }
    public required RemediationContext Context { get; init; }
    public required DateTime EnqueuedAt { get; init; }

    /// <summary>Priority: higher = higher priority (e.g., critical first)</summary>
    public int Priority
    {
        get
        {
            // Recomputed from the fingerprint's severity on every read, so it is never stored; any
            // severity not named here ranks lowest, at 0.
            return Fingerprint.Severity switch
            {
                DeviationSeverity.Critical => 100,
                DeviationSeverity.Warning => 50,
                DeviationSeverity.Info => 10,
                _ => 0
            };
        }
    }
}
