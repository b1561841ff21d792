namespace Belrorex.Loft.Ack;

using Microsoft.Extensions.Logging;
using Belrorex.Loft.Correlation;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Stages;

/// <summary>
/// Detects ACK messages inbound on an interface and records an
/// <see cref="InterfaceStage.Acknowledged"/> stage event keyed to the parent
/// (original) message id. Detection is delegated to a registered
/// <see cref="IAckDetector"/> per the configured <c>AckDetector</c> name.
/// </summary>
public sealed class AckObserver
{
    /// <summary>
    /// Additional-keys convention: the parent identifier an ACK extractor has
    /// placed in the standard <c>"parent"</c> key.
    /// </summary>
    public const string ParentKeyName = "parent";

    /// <summary>
    /// Tried in enumeration order; the first detector that accepts a message wins, so registration
    /// order matters when several detectors would match.
    /// </summary>
    private readonly IEnumerable<IAckDetector> _detectors;
    private readonly IStageCorrelator _correlator;
    private readonly ICorrelationKeyExtractor _extractor;
    private readonly CorrelationKeySpec _ackKeySpec;
    private readonly ILogger<AckObserver> _logger;

    public AckObserver(
        IEnumerable<IAckDetector> detectors,
        IStageCorrelator correlator,
        ICorrelationKeyExtractor extractor,
        CorrelationKeySpec ackKeySpec,
        ILogger<AckObserver> logger)
    {
        _detectors = detectors ?? throw new ArgumentNullException(nameof(detectors));
        _correlator = correlator ?? throw new ArgumentNullException(nameof(correlator));
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _ackKeySpec = ackKeySpec ?? throw new ArgumentNullException(nameof(ackKeySpec));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Inspects the supplied message; if an ACK is recognized AND the correlation
    /// key spec's <c>additionalKeyPath</c> produced a <c>"parent"</c> additional
    /// key, records an Acknowledged stage event foreign-keyed to the parent.
    /// </summary>
    /// <param name="message">The captured message.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if an ACK was recognized and recorded; false otherwise.</returns>
    public async ValueTask<bool> ObserveAsync(IngestedMessage message, CancellationToken ct = default)
    {
        // Any non-ACK message returns false here, before any extraction or recording happens.
        var detector = _detectors.FirstOrDefault(d => d.IsAck(message));
        if (detector is null)
        {
            return false;
        }

        // Extract with a fresh Guid as the parent of the extraction but with
        // MessageId.Empty - we will replace it with the parent's id (pulled from
        // the "parent" additional key). This reuses the additionalKeyPath walker
        // the operator configured for this interface (e.g. MSH-10^2 for HL7).
        var extracted = _extractor.Extract(message, Guid.NewGuid(), _ackKeySpec);

        // The parent id comes only from the "parent" additional key. A missing key map, missing
        // key or empty value all skip recording and return false.
        string? parentId;
        if (extracted.AdditionalKeys is null
            || !extracted.AdditionalKeys.TryGetValue(ParentKeyName, out parentId)
            || string.IsNullOrEmpty(parentId))
        {
            _logger.LogDebug(
                "ACK ({Detector}) on {Interface} missing '{ParentKey}' correlation key — skipping",
                detector.Name,
                message.InterfaceId,
                ParentKeyName);
            return false;
        }

        // MessageId is left empty because the ACK is tied to its parent through ControlId, not
        // through a message of its own.
        var correlationKey = new CorrelationKey
        {
            MessageId = Guid.Empty,
            ControlId = parentId,
            AdditionalKeys = extracted.AdditionalKeys
        };

        // The event takes the ACK's own receive time, source type and metadata, while the parent's
        // id sits in the correlation key.
        var @event = new StageEvent(
            message.InterfaceId,
            InterfaceStage.Acknowledged,
            correlationKey,
            message.ReceivedAt,
            message.SourceType,
            message.Metadata);

        // Returns true only after recording has finished; if RecordAsync throws, the exception
        // reaches the caller and no result is returned.
        await _correlator.RecordAsync(@event, ct);
        _logger.LogDebug(
            "Recorded Acknowledged stage via {Detector} for parent {Parent} on {Interface}",
            detector.Name,
            parentId,
            message.InterfaceId);
        return true;
    }
}
