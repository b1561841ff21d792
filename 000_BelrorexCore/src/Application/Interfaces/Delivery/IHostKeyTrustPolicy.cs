namespace Belrorex.Core.Application.Interfaces.Delivery;

/// <summary>
/// Decides whether a host key seen for the first time (neither pinned nor stored) is trusted.
/// </summary>
public interface IHostKeyTrustPolicy
{
    /// <summary>True to trust, and remember, a host key no store or pin knows yet.</summary>
    bool TrustUnknownHost(string host, int port, string fingerprint);
}
