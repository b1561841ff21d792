using Microsoft.Extensions.Logging;
using Belrorex.Loft.Partners;

namespace Belrorex.Loft.Processing;

/// <summary>
/// Detects or creates the trading partner behind the message, which feeds the
/// partner dashboard. Isolated with try/catch — partner detection never fails
/// the message, it just contributes less to SLA tracking.
/// </summary>
public sealed class TradingPartnerStage : ILoftProcessingStage
{
    private readonly ITradingPartnerDetector _partnerDetector;
    private readonly ITradingPartnerRepository? _partnerRepository;
    private readonly ILogger<TradingPartnerStage> _logger;

    public TradingPartnerStage(
        ITradingPartnerDetector partnerDetector,
        ILogger<TradingPartnerStage> logger,
        ITradingPartnerRepository? partnerRepository = null)
    {
        _partnerDetector = partnerDetector ?? throw new ArgumentNullException(nameof(partnerDetector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _partnerRepository = partnerRepository;
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostHeaderExtraction;
    public int Order => 100;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        TradingPartner? detectedPartner = null;
        try
        {
            // A failure here leaves the partner null, which also skips metrics recording below.
            detectedPartner = await _partnerDetector.DetectOrCreateAsync(context.Message, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Trading partner detection skipped for {Source}", context.SourceLabel);
        }

        // Fold this message into the detected partner's rolling metrics, using
        // the canonical partner id.
        if (detectedPartner != null && _partnerRepository != null)
        {
            try
            {
                await _partnerRepository.RecordPartnerMessageAsync(
                    detectedPartner.Id, !context.Validation.IsValid, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Partner metrics recording skipped for {Partner}", detectedPartner.Name);
            }
        }
    }
}
