namespace Belrorex.Loft.Ingestion;

/// <summary>
/// A source of ingested messages.
/// </summary>
public interface IMessageSource : IAsyncDisposable
{
    /// <summary>
    /// Kind of source, used in status reporting.
    /// </summary>
    string SourceType { get; }

    /// <summary>
    /// Yields messages as they arrive until cancelled.
    /// </summary>
    IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(CancellationToken ct);
}
