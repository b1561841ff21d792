/*
 * Stores silence windows in memory, keyed by name, and lists them in order of start time. IsActive
 * is computed from the current UTC clock each time it is read, so it changes over time without any
 * update. Creating a window with a name that already exists replaces the old window.
 */
using System.Collections.Concurrent;

namespace Belrorex.Loft.Services;

// -- DTOs --

public record SilenceWindow
{
    public required string Name { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<string> AffectedRules { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Both bounds are inclusive. For example, start 10:00 and end 11:00 is active at exactly 10:00
    /// and at exactly 11:00. A window whose start is after its end is never active.
    /// </summary>
    public bool IsActive => DateTime.UtcNow >= StartUtc && DateTime.UtcNow <= EndUtc;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

public record CreateSilenceRequest
{
    public required string Name { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    public string? Reason { get; init; }
    public List<string> AffectedRules { get; init; } = new();
}

public class InMemorySilenceWindowService : ISilenceWindowService
{
    private readonly ConcurrentDictionary<string, SilenceWindow> _windows = new();

    public Task<IReadOnlyList<SilenceWindow>> ListAsync(CancellationToken ct = default)
    {
        // Earliest start first, returned as a snapshot list.
        return Task.FromResult<IReadOnlyList<SilenceWindow>>(
            _windows.Values.OrderBy(w => w.StartUtc).ToList());
    }

    public Task<SilenceWindow> CreateAsync(CreateSilenceRequest request, CancellationToken ct = default)
    {
        var window = new SilenceWindow
        {
            Name = request.Name,
            StartUtc = request.StartUtc,
            EndUtc = request.EndUtc,
            Reason = request.Reason,
            AffectedRules = request.AffectedRules,
            CreatedAt = DateTime.UtcNow
        };

        _windows[window.Name] = window;
        return Task.FromResult(window);
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct = default)
    {
        return Task.FromResult(_windows.TryRemove(name, out _));
    }
}
