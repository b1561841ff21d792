using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// The subscription tier that applies to the current request.
/// </summary>
public interface IEffectiveTier
{
    /// <summary>Resolves the request's tier.</summary>
    Task<SubscriptionTier> ResolveAsync(CancellationToken ct = default);
}
