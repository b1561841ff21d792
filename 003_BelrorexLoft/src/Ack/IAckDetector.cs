namespace Belrorex.Loft.Ack;

/// <summary>Classifies messages that are transport acknowledgements rather than business traffic.</summary>
public interface IAckDetector
{
    string Name { get; }

    /// <summary>
    /// Returns true for transport acknowledgements, which are kept apart from business traffic.
    /// </summary>
    bool IsAck(Belrorex.Loft.Ingestion.IngestedMessage message);
}
