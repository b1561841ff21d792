namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Reads an acknowledgment for an accepted message, in one standard's own framing, from raw
/// persisted content. It returns a fully classified <see cref="AcceptanceSignal"/>, or <c>null</c>
/// for content this standard does not recognise.
/// </summary>
public interface IAcceptanceDetector
{
    /// <summary>
    /// Reads every distinct acknowledgment in one inbound exchange. By default this is the single
    /// signal from <see cref="ReadAcceptance"/>, if there is one.
    /// </summary>
    IReadOnlyList<AcceptanceSignal> ReadAcceptances(string content)
    {
        // Detectors for formats that hold several acknowledgments in one exchange override this;
        // the default wraps zero or one signal.
        var signal = ReadAcceptance(content);
        return signal is null ? [] : [signal];
    }

    /// <summary>Reads an inbound dispatch's own correlation value (HL7v2 MSH-10, FHIR Bundle identifier, CCDA ClinicalDocument/id) for the obligation queue; null when absent or not applicable.</summary>
    DispatchExpectation? ReadDispatch(string content);

    string Name { get; }

    string Standard { get; }

    /// <summary>Reads every distinct inbound correlation value in one contained batch.</summary>
    IReadOnlyList<DispatchExpectation> ReadDispatches(string content)
    {
        // Same default shape as ReadAcceptances: an empty list when ReadDispatch finds nothing,
        // otherwise one item.
        var dispatch = ReadDispatch(content);
        return dispatch is null ? [] : [dispatch];
    }

    AcceptanceSignal? ReadAcceptance(string content);
}
