using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Resolves the caller's tier server-side for telemetry consent (never from the client's claim).
/// </summary>
public interface ITelemetryTierResolver
{
    /// <summary>The request's tier.</summary>
    Task<SubscriptionTier> ResolveAsync(CancellationToken ct = default);
}
