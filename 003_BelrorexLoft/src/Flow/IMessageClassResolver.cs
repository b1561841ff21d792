namespace Belrorex.Loft.Flow;

/// <summary>
/// Normalizes raw message types and sources into flow classes.
/// </summary>
public interface IMessageClassResolver
{
    /// <summary>
    /// Maps a raw message type under a standard to its flow class.
    /// </summary>
    string Resolve(string standard, string rawMessageType);

    /// <summary>
    /// Normalizes a raw source name so flows group consistently.
    /// </summary>
    string ResolveSource(string rawSource);
}
