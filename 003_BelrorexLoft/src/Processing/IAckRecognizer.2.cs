using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Processing;

/// <summary>
/// Classifies ORA/ORL/ACK messages for Loft processing. Nack Watch (future) will
/// observe these at Trace; this runtime only uses the classification to skip
/// Intelligence signals for reply messages.
/// </summary>
public interface IAckRecognizer
{
    /// <summary>
    /// Returns true when <see cref="IngestedMessage.MessageType"/> starts with
    /// ACK, ORA, or ORL (ignoring case).
    /// </summary>
    bool IsAcknowledgment(IngestedMessage message);
}
