using System.Text;

namespace Belrorex.Core.Infrastructure.Transport.Mllp;

/// <summary>
/// MLLP (Minimal Lower Layer Protocol) framing: a message travels as
/// <c>0x0B &lt;payload&gt; 0x1C 0x0D</c>. Payloads are UTF-8 text.
/// </summary>
public static class MllpCodec
{
    /// <summary>Start-of-block byte (VT) that opens a frame.</summary>
    public const byte StartOfBlock = 0x0B;

    /// <summary>End-of-block byte (FS) that closes a frame's payload.</summary>
    public const byte EndOfBlock = 0x1C;

    /// <summary>Carriage return that follows the end-of-block byte.</summary>
    public const byte CarriageReturn = 0x0D;

    /// <summary>Wraps <paramref name="message"/> in an MLLP frame.</summary>
    public static byte[] Encode(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var payload = Encoding.UTF8.GetBytes(message);
        var framed = new byte[payload.Length + 3];
        framed[0] = StartOfBlock;
        payload.CopyTo(framed, 1);
        framed[^2] = EndOfBlock;
        framed[^1] = CarriageReturn;
        return framed;
    }

    /// <summary>
    /// Tries to take one frame from the start of <paramref name="buffer"/>.
    /// </summary>
    /// <param name="buffer">Bytes received so far.</param>
    /// <param name="message">The frame's payload when a whole frame was found; otherwise empty.</param>
    /// <param name="consumed">
    /// How many bytes of <paramref name="buffer"/> the caller may drop: the whole frame when one was
    /// found, otherwise the bytes before the first start-of-block (data outside any frame).
    /// </param>
    /// <returns>True when a whole frame was decoded.</returns>
    public static bool TryDecode(ReadOnlySpan<byte> buffer, out string message, out int consumed)
    {
        message = string.Empty;

        var start = buffer.IndexOf(StartOfBlock);
        if (start < 0)
        {
            // No frame has begun: everything received is outside a frame.
            consumed = buffer.Length;
            return false;
        }

        var end = buffer[(start + 1)..].IndexOf(EndOfBlock);
        if (end < 0)
        {
            consumed = start;
            return false;
        }

        end += start + 1;
        var frameEnd = end + 1;
        if (frameEnd < buffer.Length)
        {
            // The carriage return after the end-of-block belongs to the frame.
            if (buffer[frameEnd] == CarriageReturn)
                frameEnd++;
        }
        else
        {
            // The trailing carriage return has not arrived yet; wait for it.
            consumed = start;
            return false;
        }

        message = Encoding.UTF8.GetString(buffer[(start + 1)..end]);
        consumed = frameEnd;
        return true;
    }
}
