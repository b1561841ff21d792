using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Deduplicates identical alerts within a configurable time window.
/// Thread-safe, in-memory only, expired entries are cleaned on every
/// ShouldSendAsync call to prevent memory growth.
/// </summary>
public class AlertDeduplicator : IAlertDeduplicator
{
    private readonly TimeSpan _window;
    private readonly ConcurrentDictionary<string, AlertEntry> _entries = new();

    /// <summary>
    /// Initializes the AlertDeduplicator with an optional custom window.
    /// </summary>
    /// <param name="deduplicationWindow">
    /// Time window during which duplicate alerts are suppressed.
    /// Defaults to 5 minutes if not specified.
    /// </param>
    public AlertDeduplicator(TimeSpan? deduplicationWindow = null)
    {
        _window = deduplicationWindow ?? TimeSpan.FromMinutes(5);
    }

    /// <inheritdoc />
    public Task<bool> ShouldSendAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        // Stale entries are pruned before the lookup. A repeat that arrives after the window has
        // passed therefore counts as new.
        CleanupExpired();
        var key = GenerateKey(alert);
        var now = DateTime.UtcNow;

        // The update delegate can run more than once under contention, and it changes the existing
        // entry in place. Count is not an atomic counter.
        var entry = _entries.AddOrUpdate(key,
            _ => new AlertEntry { FirstSeen = now, LastSeen = now, Count = 1 },
            (_, existing) =>
            {
                // The window runs from FirstSeen, not LastSeen. A steady stream of repeats is
                // still let through once per window, not suppressed forever.
                if (now - existing.FirstSeen > _window)
                {
                    return new AlertEntry { FirstSeen = now, LastSeen = now, Count = 1 };
                }

                existing.LastSeen = now;
                existing.Count++;
                return existing;
            });

        // Only the first occurrence in a window is sent. Later ones are counted but suppressed.
        return Task.FromResult(entry.Count == 1);
    }

    /// <inheritdoc />
    public int GetOccurrenceCount(string alertKey)
    {
        return _entries.TryGetValue(alertKey, out var entry) ? entry.Count : 0;
    }

    /// <inheritdoc />
    public string GenerateKey(LoftAlert alert)
    {
        var raw = $"{alert.FilePath}|{alert.MessageType}|{alert.Summary}";
        // The key is the first 32 hex characters, i.e. 128 bits of the hash, lower-cased. It must
        // stay identical to AlertEscalationService.GenerateKey if keys are shared between the two.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32).ToLowerInvariant();
    }

    private void CleanupExpired()
    {
        var now = DateTime.UtcNow;
        // Keys are copied to a list first so that removal does not happen while the dictionary is
        // being enumerated.
        foreach (var key in _entries.Where(kvp => now - kvp.Value.FirstSeen > _window).Select(kvp => kvp.Key).ToList())
        {
            _entries.TryRemove(key, out _);
        }
    }

    private class AlertEntry
    {
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public int Count { get; set; }
    }
}
