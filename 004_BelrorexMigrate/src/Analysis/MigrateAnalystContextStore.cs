namespace Belrorex.Migrate.Analysis;

/// <summary>
/// Holds the migration paths and workflow shape for the active assistant
/// session so a tool call can use them without re-asking the user.
/// </summary>
public sealed class MigrateAnalystContextStore
{
    private readonly object _gate = new();
    private MigrateAnalystContext? _current;

    /// <summary>Replaces the active context with the supplied values.</summary>
    public void Bind(MigrateAnalystContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (_gate)
        {
            // The resource list is copied on the way in so the caller cannot mutate the stored
            // context through its own list.
            _current = context with { Resources = [.. context.Resources] };
        }
    }

    /// <summary>Returns a defensive copy of the current context, or <c>null</c>.</summary>
    public MigrateAnalystContext? Snapshot()
    {
        lock (_gate)
        {
            // Each snapshot gets a fresh resource list, so callers can never alter the shared
            // context or each other's copies.
            return _current is null
                ? null
                : _current with { Resources = [.. _current.Resources] };
        }
    }

    /// <summary>Clears the active context.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _current = null;
        }
    }
}
