/*
 * Hands each message to the acknowledgment observer in the post-metrics phase at order 130,
 * awaiting the observation but never letting it fail the pipeline.
 */
using Belrorex.Loft.Ack;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Processing.Stages;

public sealed class AckObservationStage : ILoftProcessingStage
{
    private readonly AckObserver _ackObserver;
    private readonly ILogger<AckObservationStage> _logger;

    public AckObservationStage(AckObserver ackObserver, ILogger<AckObservationStage> logger)
    {
        _ackObserver = ackObserver ?? throw new ArgumentNullException(nameof(ackObserver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;
    public int Order => 130;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        try
        {
            await _ackObserver.ObserveAsync(context.Message, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged at debug level and swallowed, so the
            // message carries on.
            _logger.LogDebug(ex, "ACK observation skipped for {Source}", context.SourceLabel);
        }
    }
}
