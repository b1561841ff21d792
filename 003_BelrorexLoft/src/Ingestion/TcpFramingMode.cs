namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Framing protocol used by a TCP message source to delineate message boundaries.
/// </summary>
public enum TcpFramingMode
{
    /// <summary>
    /// Minimal Lower Layer Protocol (MLLP): 0x0B ... 0x1C 0x0D framing.
    /// </summary>
    Mllp,

    /// <summary>
    /// Length-prefixed framing: a length header followed by payload.
    /// </summary>
    LengthPrefix,

    /// <summary>
    /// Line-delimited: each message terminated by a newline (\n) or CRLF (\r\n).
    /// </summary>
    LineDelimited
}
