using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorex.Loft.Ingestion.Framing;

/// <summary>
/// Reads length-prefixed framed messages: a 32-bit big-endian length
/// header (announcing the byte-length of the payload) followed by the
/// payload bytes. No trailing terminator. UTF-8 payload.
///
/// <para>Common for modern APIs and structured-message protocols (e.g.
/// some HL7 v3 gateways, custom inter-service protocols, binary-encoded
/// JSON-RPC over TCP). Rejects frames announcing lengths above
/// <paramref name="maxFrameBytes"/> as defense-in-depth against malformed
/// or malicious peers — a peer announcing a 2 GiB frame would otherwise
/// exhaust memory.</para>
/// </summary>
public sealed class LengthPrefixFrameReader : ITcpFrameReader
{
    private readonly int _maxFrameBytes;
    private readonly ILogger _logger;

    public LengthPrefixFrameReader(int maxFrameBytes, ILogger? logger = null)
    {
        if (maxFrameBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxFrameBytes), "Must be positive");

        _maxFrameBytes = maxFrameBytes;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        // A four-byte header such as 00 00 01 00 announces a 256-byte payload.
        var header = new byte[4];
        if (!await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false))
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        // The length is read as unsigned, so a header of 0xFFFFFFFF is 4,294,967,295 and fails
        // this check; it is never treated as a negative value.
        if (length > _maxFrameBytes)
        {
            _logger.LogWarning(
                "Length-prefix frame announced {Length} bytes, exceeds max {Max}; closing connection",
                length, _maxFrameBytes);
            // Null is returned instead of throwing, so the caller treats an oversized frame like
            // end of stream and closes the connection; the rest of the bytes on the stream can no
            // longer be framed.
            return null;
        }

        // A zero-length frame is a valid empty message and is returned as an empty string, which
        // is different from null (end of stream).
        if (length == 0)
        {
            return string.Empty;
        }

        // This cast is safe because the check above limits length to _maxFrameBytes, which is a
        // positive int.
        var payload = new byte[length];
        if (!await ReadExactlyAsync(stream, payload, ct).ConfigureAwait(false))
        {
            return null;
        }

        return System.Text.Encoding.UTF8.GetString(payload);
    }

    /// <summary>Reads exactly <c>buffer.Length</c> bytes or returns false
    /// if the stream closes mid-read. Length headers are interpreted as
    /// unsigned 32-bit.</summary>
    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            int read;
            try
            {
                read = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // A reset during the read is treated the same as a clean close, so the frame is
                // dropped without an error.
                return false;
            }

            if (read == 0)
            {
                return false;
            }
            offset += read;
        }
        return true;
    }
}
