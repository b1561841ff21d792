using System.Collections.Concurrent;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Bounds follow-up requests for one device that is over the free plan's cap. Each allowed
/// call stores <c>nowUtc</c> and holds off further ones for <see cref="MinInterval"/>
/// (one per minute). In-memory only — a restart clears the hold.
/// </summary>
public sealed class FreeTierThrottle
{
    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, DateTime> _lastAllowed = new();

    /// <summary>
    /// Returns true at most once per <c>deviceId</c> per 1-minute window and records
    /// <c>nowUtc</c> when it does. False means skip.
    /// </summary>
    public bool TryAllowOverCap(string deviceId, DateTime nowUtc)
    {
        // TryUpdate succeeds only if the stored time is still the one just read. If another caller
        // changed it, the loop re-reads. Example: allowed at 10:00:00, a call at 10:00:59 is
        // refused and one at 10:01:00 is allowed.
        while (true)
        {
            if (_lastAllowed.TryGetValue(deviceId, out var last))
            {
                if (nowUtc - last < MinInterval) return false;
                if (_lastAllowed.TryUpdate(deviceId, nowUtc, last)) return true;
                continue;
            }

            // If another caller adds the device first, TryAdd fails and the next pass applies the
            // interval to its stored time.
            if (_lastAllowed.TryAdd(deviceId, nowUtc)) return true;
        }
    }
}
