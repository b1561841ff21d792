namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Rate limiter for remediation generation per interface.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access.
/// </remarks>
public interface IRemediationRateLimiter
{
    /// <summary>
    /// Checks if a remediation generation is allowed for the interface.
    /// </summary>
    bool TryConsume(string interfaceId);

    /// <summary>
    /// Gets the remaining capacity for an interface.
    /// </summary>
    int GetRemainingCapacity(string interfaceId);
}
