/*
 * Feeds an interface-contract service with the segment inventory of each non-acknowledgment
 * message that has an interface ID. The inventory is taken from HL7v2 content and lists its
 * distinct segment IDs and, separately, those starting with Z. No field observations are passed,
 * only the segment lists. Contract-proposed events are logged at Information and other event types
 * are ignored. Any exception, cancellation included, is logged at Debug and never propagates.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Contracts;

namespace Belrorex.Loft.Processing;

public sealed class InterfaceContractObservationStage : ILoftProcessingStage
{
    private readonly IInterfaceContractService _contractService;
    private readonly IAckRecognizer _ackRecognizer;
    private readonly ILogger<InterfaceContractObservationStage> _logger;

    public InterfaceContractObservationStage(
        IInterfaceContractService contractService,
        IAckRecognizer ackRecognizer,
        ILogger<InterfaceContractObservationStage> logger)
    {
        _contractService = contractService ?? throw new ArgumentNullException(nameof(contractService));
        _ackRecognizer = ackRecognizer ?? throw new ArgumentNullException(nameof(ackRecognizer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;

    public int Order => 140;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        var message = context.Message;
        // Messages with no interface ID and acknowledgments are skipped before any parsing.
        if (string.IsNullOrEmpty(message.InterfaceId) ||
            _ackRecognizer.IsAcknowledgment(message))
        {
            return;
        }

        try
        {
            var (segments, zSegments) = ExtractSegmentInventory(context.Content, context.Standard);
            var observations = Array.Empty<FieldObservation>();

            var events = await _contractService.ObserveAsync(
                message.InterfaceId,
                observations,
                segments,
                zSegments,
                cancellationToken);

            foreach (var evt in events)
            {
                if (evt is ContractProposedEvent proposed)
                {
                    _logger.LogInformation(
                        "Contract proposed for {Interface} {Version} after {Count} observations",
                        proposed.InterfaceId, proposed.Version, proposed.ObservationCount);
                }
            }
        }
        catch (Exception ex)
        {
            // Because this catches every exception, an OperationCanceledException from the service
            // is also swallowed here.
            _logger.LogDebug(ex, "Contract observation skipped for {Source}", context.SourceLabel);
        }
    }

    private static (List<string> Segments, List<string> ZSegments) ExtractSegmentInventory(
        string? content, string? standard)
    {
        var segments = new List<string>();
        var zSegments = new List<string>();
        // The standard must equal "HL7v2" exactly (ordinal, case-sensitive); any other value or
        // blank content yields two empty lists.
        if (standard != "HL7v2" || string.IsNullOrWhiteSpace(content))
            return (segments, zSegments);

        // CR and LF are separate delimiters, and RemoveEmptyEntries drops the empty piece a CRLF
        // pair would otherwise leave.
        var lines = content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (line.Length < 3)
                continue;
            var seg = line[..3];
            // For example, "PID|1" gives "PID", "ZPD|x" gives "ZPD", which goes into both lists,
            // and "1AB|" is skipped because the first character must be a letter.
            if (!char.IsLetter(seg[0]) || !char.IsLetterOrDigit(seg[1]) || !char.IsLetterOrDigit(seg[2]))
                continue;
            // Lists keep first-seen order, and repeated segments are ignored by an ordinal linear
            // search.
            if (!segments.Contains(seg, StringComparer.Ordinal))
                segments.Add(seg);
            if (seg[0] == 'Z' && !zSegments.Contains(seg, StringComparer.Ordinal))
                zSegments.Add(seg);
        }

        return (segments, zSegments);
    }
}
