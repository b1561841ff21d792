using Belrorex.Loft.Contracts;
using Belrorex.Loft.Correlation;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Processing.Stages;

public sealed class CorrelationKeyExtractionStage : ILoftProcessingStage
{
    private readonly ICorrelationKeyExtractor _correlationKeyExtractor;
    private readonly IInterfaceContractService? _contractService;
    private readonly ILogger<CorrelationKeyExtractionStage> _logger;

    public CorrelationKeyExtractionStage(
        ICorrelationKeyExtractor correlationKeyExtractor,
        ILogger<CorrelationKeyExtractionStage> logger,
        IInterfaceContractService? contractService = null)
    {
        _correlationKeyExtractor = correlationKeyExtractor ?? throw new ArgumentNullException(nameof(correlationKeyExtractor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contractService = contractService;
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;
    /// <summary>
    /// Runs before CorrelationKeyStorageStage (110) in the same phase, which reads the key set
    /// here.
    /// </summary>
    public int Order => 100;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        try
        {
            var spec = await ResolveCorrelationSpecAsync(context.Message, context.Standard, cancellationToken);
            // Any failure leaves CorrelationKey null, which makes the storage stage skip this
            // message.
            context.CorrelationKey = _correlationKeyExtractor.Extract(context.Message, context.MessageId, spec);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Correlation key extraction skipped for {Source}", context.SourceLabel);
        }
    }

    /// <summary>
    /// Resolve how this message is keyed, most specific first: the active contract for this interface,
    /// then the conventional HL7 v2 defaults. Anything else yields no keys at all.
    /// </summary>
    private async Task<CorrelationKeySpec> ResolveCorrelationSpecAsync(
        Belrorex.Loft.Ingestion.IngestedMessage message,
        string standard,
        CancellationToken ct)
    {
        if (_contractService is not null && !string.IsNullOrEmpty(message.InterfaceId))
        {
            try
            {
                var contract = await _contractService.GetActiveAsync(message.InterfaceId!, ct);
                // A contract with an entirely empty correlation section falls through to the
                // defaults instead of suppressing keys.
                if (contract is not null && HasSpec(contract.Correlation))
                {
                    return contract.Correlation;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Contract correlation lookup skipped for {Interface}", message.InterfaceId);
            }
        }

        // These positions are HL7 v2 idiom. They are not defined for other standards, where they
        // would fish an unrelated substructure out of a message that was never keyed that way.
        return standard == "HL7v2" ? CorrelationKeySpec.DefaultHl7V2 : new CorrelationKeySpec();
    }

    private static bool HasSpec(CorrelationKeySpec spec) =>
        spec.Primary.HasValue || spec.Patient.HasValue || spec.Account.HasValue
        || (spec.Additional is { Count: > 0 });
}
