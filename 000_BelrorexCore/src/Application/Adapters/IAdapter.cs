namespace Belrorex.Core.Application.Adapters;

/// <summary>
/// A translator-side adapter: turns one payload into another (for example one vendor's message
/// shape into another's). Adapters registered in DI are loaded into the <see cref="AdapterRegistryFacade"/> at start-up.
/// </summary>
public interface IAdapter
{
    /// <summary>The adapter's unique name.</summary>
    string Name { get; }

    /// <summary>Translates <paramref name="input"/>.</summary>
    Task<string> ExecuteAsync(string input, CancellationToken cancellationToken = default);
}
