namespace Belrorex.Core.Application.Events;

/// <summary>
/// Thread-safe in-memory <see cref="ISessionHookRegistry"/>. Hook points are matched case-insensitively.
/// </summary>
public sealed class SessionHookRegistry : ISessionHookRegistry
{
    private readonly Dictionary<string, List<Func<string, CancellationToken, Task>>> _hooks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <inheritdoc />
    public void Register(string hookPoint, Func<string, CancellationToken, Task> hook)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hookPoint);
        ArgumentNullException.ThrowIfNull(hook);
        lock (_lock)
        {
            if (!_hooks.TryGetValue(hookPoint, out var list))
                _hooks[hookPoint] = list = new List<Func<string, CancellationToken, Task>>();
            list.Add(hook);
        }
    }

    /// <inheritdoc />
    public async Task<int> InvokeAsync(string hookPoint, string sessionId, CancellationToken cancellationToken = default)
    {
        Func<string, CancellationToken, Task>[] hooks;
        lock (_lock)
        {
            hooks = _hooks.TryGetValue(hookPoint, out var list) ? list.ToArray() : [];
        }

        foreach (var hook in hooks)
            await hook(sessionId, cancellationToken);
        return hooks.Length;
    }
}
