/*
 * Classifies an ingested message as an acknowledgment when any one of a fixed list of detectors
 * claims it.
 */
using Belrorex.Loft.Ack;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Processing;

public interface IAckRecognizer
{
    bool IsAcknowledgment(IngestedMessage message);
}

public sealed class AckRecognizer : IAckRecognizer
{
    private readonly IReadOnlyList<IAckDetector> _detectors;

    public AckRecognizer(IEnumerable<IAckDetector>? detectors = null)
    {
        // With no detectors supplied the list is empty, so every message counts as not an
        // acknowledgment.
        _detectors = (detectors ?? []).ToList();
    }

    public bool IsAcknowledgment(IngestedMessage message)
    {
        foreach (var detector in _detectors)
        {
            if (detector.IsAck(message))
            {
                return true;
            }
        }

        return false;
    }
}
