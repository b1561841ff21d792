namespace Belrorex.Loft.Anomaly;

/// <summary>
/// Fire-once-per-episode latch for rules whose states are not one-shot.
///
/// A new episode (key not currently active) fires once; repeated observations
/// of the same episode do not duplicate; once the condition is cleared, a
/// recurrence is a new fire.
/// </summary>
public sealed class EpisodeLatch
{
    private readonly object _gate = new();
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);

    /// <summary>True exactly once while <paramref name="key"/> stays un-cleared.</summary>
    public bool TryFire(string key)
    {
        // Add returns false for a key that is already active, and that is what stops repeat fires
        // within one episode.
        lock (_gate)
            return _active.Add(key);
    }

    /// <summary>Clear the condition so the next occurrence fires again.</summary>
    public void Clear(string key)
    {
        // Clearing a key that is not active does nothing.
        lock (_gate)
            _active.Remove(key);
    }

    /// <summary>Snapshot of which episodes are currently open.</summary>
    public IReadOnlyCollection<string> ActiveKeys
    {
        // Returns a copy, so callers can enumerate it while other threads fire or clear keys.
        get { lock (_gate) return _active.ToArray(); }
    }
}
