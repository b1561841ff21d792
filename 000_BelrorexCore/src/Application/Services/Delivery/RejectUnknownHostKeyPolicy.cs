using Belrorex.Core.Application.Interfaces.Delivery;

namespace Belrorex.Core.Application.Services.Delivery;

/// <summary>
/// Trusts no host key it has not seen before: a host must be pinned or already in the store.
/// </summary>
public sealed class RejectUnknownHostKeyPolicy : IHostKeyTrustPolicy
{
    /// <inheritdoc />
    public bool TrustUnknownHost(string host, int port, string fingerprint) => false;
}
