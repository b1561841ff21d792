/*
 * After validation, feeds each non-acknowledgment message that has an interface id to channel
 * recognition. The observation starts on a background task and the stage returns at once, so
 * nothing downstream waits on it or sees its outcome.
 */
using Belrorex.Loft.Intelligence.Recognition;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Processing.Stages;

public sealed class ChannelRecognitionStage : ILoftProcessingStage
{
    private readonly IChannelRecognitionService _channelRecognition;
    private readonly IAckRecognizer _ackRecognizer;
    private readonly ILogger<ChannelRecognitionStage> _logger;

    public ChannelRecognitionStage(
        IChannelRecognitionService channelRecognition,
        IAckRecognizer ackRecognizer,
        ILogger<ChannelRecognitionStage> logger)
    {
        _channelRecognition = channelRecognition ?? throw new ArgumentNullException(nameof(channelRecognition));
        _ackRecognizer = ackRecognizer ?? throw new ArgumentNullException(nameof(ackRecognizer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostValidation;
    public int Order => 200;

    public Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // Messages with no interface id, or that are acknowledgments, are never observed.
        if (string.IsNullOrEmpty(context.Message.InterfaceId) || _ackRecognizer.IsAcknowledgment(context.Message))
        {
            return Task.CompletedTask;
        }

        // Observation is off the live message path: the recognition work runs in the background so
        // that a slow observation never holds up the pipeline for the next message.
        var channelRecognition = _channelRecognition;
        // Values are copied into locals so the background closure does not capture the context.
        var interfaceId = context.Message.InterfaceId;
        var standard = context.Standard;
        var content = context.Content;

        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None keeps the observation running even if the pipeline's
                // token is cancelled after the stage returns.
                await channelRecognition.ObserveMessageAsync(interfaceId, standard, content, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level; the discarded task has no other
                // observer.
                _logger.LogDebug(ex, "Channel recognition observation skipped for {Interface}", interfaceId);
            }
        });

        return Task.CompletedTask;
    }
}
