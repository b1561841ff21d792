/*
 * Turns each non-acknowledgment message whose correlation key has a non-empty control ID into a
 * stage event. The event is built from the ingested message's interface, stage, receipt time,
 * source type and metadata, and is handed to the stage correlator.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Stages;

namespace Belrorex.Loft.Processing;

/// <summary>
/// Records the message as a stage event on its inferred care journey, so encounters
/// span interfaces and gaps between stages are measured. Skips messages with no
/// usable key and interface acknowledgments, isolated with try/catch.
/// </summary>
public sealed class StageCorrelationStage : ILoftProcessingStage
{
    private readonly IStageCorrelator _stageCorrelator;
    private readonly IAckRecognizer _ackRecognizer;
    private readonly ILogger<StageCorrelationStage> _logger;

    public StageCorrelationStage(
        IStageCorrelator stageCorrelator,
        IAckRecognizer ackRecognizer,
        ILogger<StageCorrelationStage> logger)
    {
        _stageCorrelator = stageCorrelator ?? throw new ArgumentNullException(nameof(stageCorrelator));
        _ackRecognizer = ackRecognizer ?? throw new ArgumentNullException(nameof(ackRecognizer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;
    public int Order => 120;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // The pattern rejects a null key, a null control ID and an empty control ID alike, and the
        // acknowledgment check runs only after a key passes.
        if (context.CorrelationKey is not { ControlId: { Length: > 0 } } correlationKey
            || _ackRecognizer.IsAcknowledgment(context.Message))
        {
            return;
        }

        try
        {
            var ingested = context.Message;
            var stageEvent = new StageEvent(
                ingested.InterfaceId,
                ingested.Stage,
                correlationKey,
                ingested.ReceivedAt,
                ingested.SourceType,
                ingested.Metadata);

            // The token is passed through, so a cancellation surfaces as an exception that the
            // catch below logs like any other failure.
            await _stageCorrelator.RecordAsync(stageEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stage correlation skipped for {Source}", context.SourceLabel);
        }
    }
}
