using System.Collections.Concurrent;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Keeps each commission's prior-pass health readings in process memory. Readings are copied on
/// the way in and out, so a caller's later edits never reach the store; an assertion never saved
/// is absent from what <see cref="Load"/> returns.
/// </summary>
public sealed class InMemoryAssertionHealthStateStore : IAssertionHealthStateStore
{
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, AssertionHealthState>> _states =
        new(StringComparer.Ordinal);

    /// <inheritdoc />
    public IReadOnlyDictionary<string, AssertionHealthState> Load(string commissionId)
    {
        ArgumentNullException.ThrowIfNull(commissionId);
        return _states.TryGetValue(commissionId, out var states)
            ? new Dictionary<string, AssertionHealthState>(states, StringComparer.Ordinal)
            : new Dictionary<string, AssertionHealthState>(StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public void Save(string commissionId, IReadOnlyDictionary<string, AssertionHealthState> states)
    {
        ArgumentNullException.ThrowIfNull(commissionId);
        ArgumentNullException.ThrowIfNull(states);
        _states[commissionId] = new Dictionary<string, AssertionHealthState>(states, StringComparer.Ordinal);
    }
}
