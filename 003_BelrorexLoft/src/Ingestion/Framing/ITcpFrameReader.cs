namespace Belrorex.Loft.Ingestion.Framing;

/// <summary>
/// Reads a single message frame from a TCP stream.
/// </summary>
public interface ITcpFrameReader
{
    /// <summary>
    /// Reads the next message from the stream using the configured framing protocol.
    /// Handles partial reads (message spanning multiple TCP segments) and
    /// coalesced reads (multiple messages in one TCP segment).
    /// </summary>
    /// <param name="stream">The network stream to read from.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The complete message content, or null if the stream is closed.</returns>
    Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct);
}
