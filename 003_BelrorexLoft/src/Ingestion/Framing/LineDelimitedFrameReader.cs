/*
 * Reads text frames terminated by CRLF from a stream, buffering bytes across calls until a
 * terminator arrives. ReadFrameAsync first asks TryExtractFrame for a complete frame in the bytes
 * already held. Only if none is found does it read another chunk and append it. TryExtractFrame
 * decodes the bytes before the terminator as UTF-8 and moves any bytes after it to the front of
 * the buffer. A null result means the connection should end, either because a frame was too long
 * or because reading failed or reached end of stream.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Belrorex.Loft.Ingestion.Framing;

/// <summary>
/// Extracts CRLF-delimited frames from a stream. The terminator is
/// stripped before the frame is returned. Enforces a per-frame byte
/// budget; exceeding the budget without a terminator closes the
/// connection. The CRLF must be the bytes 0x0D 0x0A; bare LF or bare
/// CR are treated as data, not terminators.
/// </summary>
public sealed class LineDelimitedFrameReader : ITcpFrameReader
{
    /// <summary>
    /// Largest allowed frame length in bytes, not counting the CRLF; a frame of exactly this length
    /// is accepted.
    /// </summary>
    private readonly int _maxFrameBytes;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds bytes received but not yet returned; they persist between calls, so data after one
    /// frame's CRLF begins the next frame.
    /// </summary>
    private readonly MemoryStream _buffer = new();
    private readonly byte[] _readBuffer = new byte[8192];

    public LineDelimitedFrameReader(int maxFrameBytes, ILogger? logger = null)
    {
        if (maxFrameBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxFrameBytes), "Must be positive");
        }
        _maxFrameBytes = maxFrameBytes;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        while (true)
        {
            // Buffered bytes are checked before reading, so a frame that arrived in an earlier
            // read is returned without touching the stream.
            var status = TryExtractFrame(out var frame);
            if (status == ExtractionStatus.Frame)
            {
                return frame;
            }
            if (status == ExtractionStatus.Oversize)
            {
                _logger.LogWarning(
                    "Line-delimited frame exceeded {Max} bytes; closing connection",
                    _maxFrameBytes);
                return null;
            }

            // No CRLF is buffered yet; with a limit of 10, eleven bytes without a terminator end
            // the connection here.
            if (_buffer.Length > _maxFrameBytes)
            {
                _logger.LogWarning(
                    "Line-delimited frame exceeded {Max} bytes without CRLF; closing connection",
                    _maxFrameBytes);
                return null;
            }

            int read;
            try
            {
                read = await stream.ReadAsync(_readBuffer.AsMemory(), ct);
            }
            catch (IOException)
            {
                // A read failure and end of stream both return null, the same result as an
                // oversize frame.
                return null;
            }
            if (read == 0)
            {
                return null;
            }
            _buffer.Write(_readBuffer, 0, read);
        }
    }

    private enum ExtractionStatus
    {
        NeedMore,
        Frame,
        Oversize
    }

    private ExtractionStatus TryExtractFrame(out string frame)
    {
        frame = string.Empty;
        var span = new ReadOnlySpan<byte>(_buffer.GetBuffer(), 0, (int)_buffer.Length);

        // Stops one byte before the end, so a CR in the last buffered position waits for the next
        // read to show whether an LF follows.
        for (var i = 0; i < span.Length - 1; i++)
        {
            if (span[i] == 0x0D && span[i + 1] == 0x0A)
            {
                // Catches a terminator that arrived in the same read as more bytes than the limit
                // allows, such as a limit of 10 with the CRLF at index 25.
                if (i > _maxFrameBytes)
                {
                    return ExtractionStatus.Oversize;
                }
                frame = Encoding.UTF8.GetString(span.Slice(0, i));
                var consumed = i + 2;
                var remaining = span.Length - consumed;
                if (remaining > 0)
                {
                    // The remaining bytes are copied out first because the span views the same
                    // array that the following write reuses.
                    var rest = span.Slice(consumed, remaining).ToArray();
                    _buffer.SetLength(0);
                    _buffer.Write(rest, 0, rest.Length);
                }
                else
                {
                    _buffer.SetLength(0);
                }
                return ExtractionStatus.Frame;
            }
        }
        return ExtractionStatus.NeedMore;
    }
}
