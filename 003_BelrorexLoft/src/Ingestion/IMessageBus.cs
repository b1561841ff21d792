namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Publishes ingested messages and streams them to subscribers by topic.
/// </summary>
public interface IMessageBus
{
    /// <summary>
    /// Publishes one ingested message to the bus.
    /// </summary>
    Task PublishAsync(IngestedMessage message, CancellationToken ct);

    /// <summary>
    /// Streams messages for a topic until the token is cancelled.
    /// </summary>
    IAsyncEnumerable<IngestedMessage> SubscribeAsync(string topic, CancellationToken ct);
}
