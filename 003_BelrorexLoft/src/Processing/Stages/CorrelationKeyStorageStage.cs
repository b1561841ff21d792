/*
 * Persists the correlation key that the extraction stage placed on the context. Order 110 puts it
 * behind that stage's order 100 in the same post-metrics phase.
 */
using Belrorex.Loft.Correlation;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Processing.Stages;

public sealed class CorrelationKeyStorageStage : ILoftProcessingStage
{
    private readonly ICorrelationRepository _correlationRepository;
    private readonly ILogger<CorrelationKeyStorageStage> _logger;

    public CorrelationKeyStorageStage(
        ICorrelationRepository correlationRepository,
        ILogger<CorrelationKeyStorageStage> logger)
    {
        _correlationRepository = correlationRepository ?? throw new ArgumentNullException(nameof(correlationRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;
    public int Order => 110;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        var correlationKey = context.CorrelationKey;
        // With no key on the context there is nothing to store.
        if (correlationKey == null)
        {
            return;
        }

        try
        {
            var result = await _correlationRepository.StoreCorrelationKeyAsync(correlationKey, cancellationToken);
            // A failed store result and a thrown exception are both logged at debug level and
            // swallowed, so storage problems never stop the message.
            if (!result.IsSuccess)
            {
                _logger.LogDebug("Correlation key store skipped for {MessageId}: {Error}", context.MessageId, result.Error.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Correlation key store skipped for {Source}", context.SourceLabel);
        }
    }
}
