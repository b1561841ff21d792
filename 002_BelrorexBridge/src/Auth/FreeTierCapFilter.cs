/*
 * Limits the daily volume of one event type on an endpoint for Free and Community tiers, while
 * other tiers skip metering entirely. For metered tiers it reads the cap status from the metering
 * service and writes rate-limit headers. Once the level is Capped, it asks a per-device throttle
 * whether one more over-cap request is allowed, and returns a throttled result if not.
 */
using Microsoft.AspNetCore.Http;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Endpoint filter that enforces daily event caps for free/unresolved tiers.
/// Applied per-endpoint for specific event types (telemetry, analytics, synthetics).
/// Paid tiers pass through unchanged.
/// </summary>
public sealed class FreeTierCapFilter : IEndpointFilter
{
    /// <summary>
    /// Sent back in the ThrottleInfo payload of a throttled result.
    /// </summary>
    private const string UpgradeUrl = "https://vendor.example/upgrade";
    private readonly string _eventType;
    private readonly int _dailyCap;

    /// <summary>
    /// The event type and cap are fixed for each filter instance, so every endpoint that registers
    /// the filter chooses its own event type and daily cap.
    /// </summary>
    public FreeTierCapFilter(string eventType, int dailyCap)
    {
        _eventType = eventType;
        _dailyCap = dailyCap;
    }

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        var http = context.HttpContext;

        var tier = await http.RequestServices.GetRequiredService<IEffectiveTier>()
            .ResolveAsync(http.RequestAborted);

        // Only Free and Community are metered. Any other resolved tier goes straight to the
        // endpoint without touching the meter or the headers.
        if (tier is not (SubscriptionTier.Free or SubscriptionTier.Community))
        {
            return await next(context);
        }

        var meter = http.RequestServices.GetRequiredService<IUsageMeteringService>();
        var status = await meter.GetCapStatusAsync(_eventType, _dailyCap);

        // The headers are set before the cap decision, so they also go out with throttled
        // responses. The reset time uses the round-trip "O" format here, while the message text
        // uses "u".
        http.Response.Headers["X-RateLimit-Limit"] = _dailyCap.ToString();
        http.Response.Headers["X-RateLimit-Remaining"] = status.Remaining.ToString();
        http.Response.Headers["X-RateLimit-Reset"] = status.ResetsAt.ToString("O");

        // Reaching Capped does not reject yet. The request proceeds while the device still has
        // over-cap allowance, and levels other than Capped always proceed.
        if (status.Level == CapLevel.Capped)
        {
            var deviceIdentity = http.RequestServices.GetRequiredService<IDeviceIdentityProvider>();
            var throttle = http.RequestServices.GetRequiredService<FreeTierThrottle>();
            var deviceId = await deviceIdentity.GetDeviceIdAsync();

            // Receives the device ID and the current UTC time. A false result means that device
            // has used up its over-cap allowance, so the endpoint is not called.
            if (!throttle.TryAllowOverCap(deviceId, DateTime.UtcNow))
            {
                return ApiResults.Throttled(
                    $"Free daily cap reached ({_dailyCap}/day). Resets {status.ResetsAt:u}. " +
                    "Upgrade for unbounded volume at vendor.example/upgrade.",
                    new ThrottleInfo
                    {
                        Reason = "daily_cap_reached",
                        Remaining = status.Remaining,
                        ResetsAt = status.ResetsAt,
                        UpgradeUrl = UpgradeUrl
                    });
            }
        }

        return await next(context);
    }
}
