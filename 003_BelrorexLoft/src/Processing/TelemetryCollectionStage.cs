using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Telemetry;

namespace Belrorex.Loft.Processing;

/// <summary>
/// Schedules telemetry collection for the validated message body. Captures the
/// collector and content synchronously so no ambient context is touched off-band;
/// collection runs on its own task, never on the ingestion path, isolated with
/// try/catch so it cannot fail the message.
/// </summary>
public sealed class TelemetryCollectionStage : ILoftProcessingStage
{
    private readonly ILoftTelemetryCollector _telemetryCollector;
    private readonly IAckRecognizer _ackRecognizer;
    private readonly ILogger<TelemetryCollectionStage> _logger;

    public TelemetryCollectionStage(
        ILoftTelemetryCollector telemetryCollector,
        IAckRecognizer ackRecognizer,
        ILogger<TelemetryCollectionStage> logger)
    {
        _telemetryCollector = telemetryCollector ?? throw new ArgumentNullException(nameof(telemetryCollector));
        _ackRecognizer = ackRecognizer ?? throw new ArgumentNullException(nameof(ackRecognizer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostValidation;
    public int Order => 300;

    public Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // Interface acknowledgments are noise for interface analytics (absence
        // tracking, capacity); clinical ACKs still pass through.
        if (string.IsNullOrEmpty(context.Message.InterfaceId) || _ackRecognizer.IsAcknowledgment(context.Message))
        {
            return Task.CompletedTask;
        }

        // These values are captured before scheduling so the background task never reads the
        // context, which may be reused or disposed once the pipeline continues.
        var capturedCollector = _telemetryCollector;
        var capturedInterfaceId = context.Message.InterfaceId;
        var capturedContent = context.Content;

        // This task is fire-and-forget with no cancellation token, so collection can outlive the
        // message. Its exceptions are only ever logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await capturedCollector.CollectFromMessageAsync(capturedContent, capturedInterfaceId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Telemetry collection skipped for {Interface}", capturedInterfaceId);
            }
        });

        return Task.CompletedTask;
    }
}
