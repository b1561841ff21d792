using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Core.Infrastructure.Transport.Mllp;

namespace Belrorex.Loft.Ingestion.Framing;

/// <summary>
/// Extracts MLLP frames (0x0B &lt;payload&gt; 0x1C 0x0D) from a stream and
/// returns the inner payload. The buffer accumulates bytes until a
/// complete frame is available.
/// Designed for one connection's lifetime — never share across connections.
/// </summary>
public sealed class MllpFrameReader : ITcpFrameReader
{
    private readonly ILogger _logger;
    private readonly MemoryStream _buffer = new();
    private readonly byte[] _readBuffer = new byte[8192];

    public MllpFrameReader(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        while (true)
        {
            if (TryExtractFrame(out var frame))
            {
                return frame;
            }

            int read;
            try
            {
                read = await stream.ReadAsync(_readBuffer.AsMemory(), ct);
            }
            catch (IOException)
            {
                return null;
            }

            if (read == 0)
            {
                return null;
            }

            _buffer.Write(_readBuffer, 0, read);
        }
    }

    private bool TryExtractFrame(out string frame)
    {
        frame = string.Empty;
        if (_buffer.Length == 0)
        {
            return false;
        }

        var span = new ReadOnlySpan<byte>(_buffer.GetBuffer(), 0, (int)_buffer.Length);
        if (!MllpCodec.TryDecode(span, out var inner, out var consumed))
        {
            if (consumed > 0)
            {
                // Drop the bytes the decoder consumed and continue.
                Rewind(span, consumed);
            }
            return false;
        }

        Rewind(span, consumed);
        frame = inner;
        return true;
    }

    private void Rewind(ReadOnlySpan<byte> span, int consumed)
    {
        var remaining = span.Length - consumed;
        if (remaining > 0)
        {
            var rest = span.Slice(consumed, remaining).ToArray();
            _buffer.SetLength(0);
            _buffer.Write(rest, 0, rest.Length);
        }
        else
        {
            _buffer.SetLength(0);
        }
    }
}
