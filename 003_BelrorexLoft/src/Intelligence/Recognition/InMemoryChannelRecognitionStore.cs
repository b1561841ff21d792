/*
 * Keeps one recognition state per interface id in a process-wide concurrent dictionary with
 * case-sensitive ordinal keys. Each upsert replaces the whole entry, so the last writer wins.
 * Every method returns an already-completed task, and the cancellation token is never checked.
 */
using System.Collections.Concurrent;

namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// In-memory implementation of <see cref="IChannelRecognitionStore"/>. State lives only
/// for the lifetime of the process.
/// </summary>
public class InMemoryChannelRecognitionStore : IChannelRecognitionStore
{
    private readonly ConcurrentDictionary<string, ChannelRecognitionState> _states =
        new(StringComparer.Ordinal);

    public Task<ChannelRecognitionState?> GetAsync(string interfaceId, CancellationToken cancellationToken = default)
    {
        // An unknown id leaves state null, so callers get a completed task holding null rather
        // than an exception.
        _states.TryGetValue(interfaceId, out var state);
        return Task.FromResult(state);
    }

    public Task UpsertAsync(ChannelRecognitionState state, CancellationToken cancellationToken = default)
    {
        _states[state.InterfaceId] = state;
        return Task.CompletedTask;
    }

    /// <summary>
    /// ToList copies the values, so later upserts do not change a list that was already returned.
    /// </summary>
    public Task<IReadOnlyList<ChannelRecognitionState>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ChannelRecognitionState>>(_states.Values.ToList());
}
