using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Registers message sources, starts and stops them, and reports their status.
/// </summary>
public interface IMessageSourceRegistry : IAsyncDisposable
{
    /// <summary>
    /// Adds a source to the registry so later start calls include it.
    /// </summary>
    void Register(IMessageSource source);

    Task StartAllAsync(CancellationToken ct);

    Task StopAllAsync();

    IReadOnlyList<MessageSourceStatus> GetSourceStatuses();

    /// <summary>
    /// Registers sources built from configuration.
    /// </summary>
    void RegisterFromConfiguration(LoftSourceConfiguration config);

    /// <summary>
    /// interval defaults when null; maxFailures caps failed checks, 5 by default.
    /// </summary>
    Task StartHealthChecksAsync(CancellationToken ct, TimeSpan? interval = null, int maxFailures = 5);
}
