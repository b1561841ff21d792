/*
 * Records an evidence catch for a message that failed validation and already carries an alert. The
 * validation result is categorized, priced by the cost model, and written to the metrics store
 * with the alert's timestamp and severity and the message's source details. Messages without an
 * alert are left alone. A failure while building or storing the entry is logged as a warning
 * rather than thrown.
 */
using Belrorex.Loft.Evidence;
using Belrorex.Loft.Metrics;
using Belrorex.Core.Domain.Validation;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Loft.Processing.Stages;

public sealed class CatchEvaluationStage : ILoftProcessingStage
{
    private readonly ICatchCategorizer _catchCategorizer;
    private readonly ICatchCostModel _catchCostModel;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly ILogger<CatchEvaluationStage> _logger;

    public CatchEvaluationStage(
        ICatchCategorizer catchCategorizer,
        ICatchCostModel catchCostModel,
        ILoftMetricsStore metricsStore,
        ILogger<CatchEvaluationStage> logger)
    {
        _catchCategorizer = catchCategorizer ?? throw new ArgumentNullException(nameof(catchCategorizer));
        _catchCostModel = catchCostModel ?? throw new ArgumentNullException(nameof(catchCostModel));
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.ValidationFailure;
    public int Order => 100;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        var alert = context.Alert;
        // Without an alert on the context there is nothing to record.
        if (alert == null)
        {
            return;
        }

        var validation = context.Validation;
        try
        {
            var category = _catchCategorizer.Categorize(validation, context.MessageType);
            // The estimate is derived from the category, so categorizing must come first.
            var estimate = _catchCostModel.Estimate(category, validation);
            // Root cause prefers the first Error-severity issue and falls back to the first issue
            // of any severity. It is null when there are no issues at all.
            var firstIssue = validation.Issues.FirstOrDefault(i => i.Severity == ValidationSeverity.Error)
                ?? validation.Issues.FirstOrDefault();

            // CatchId is the content hash, so two messages with byte-identical content get the
            // same id.
            var catchEntry = new LoftCatch
            {
                CatchId = ComputeContentHash(context.Content),
                Timestamp = alert.Timestamp,
                Category = category,
                Severity = alert.Severity,
                ErrorCount = validation.ErrorCount,
                WarningCount = validation.WarningCount,
                EstimatedCostCents = estimate.AnchorCents,
                CostBasis = estimate.Basis,
                LaborBasisCents = estimate.LaborCents,
                LaborLoadedRateCents = estimate.LaborLoadedRateCents,
                LaborTicketHours = estimate.LaborTicketHours,
                LaborTraceHours = estimate.LaborTraceHours,
                FilePath = context.SourceLabel,
                MessageType = context.MessageType,
                SendingApplication = context.SendingApp,
                RootCause = firstIssue is null ? null : $"{firstIssue.Location}: {firstIssue.Message}"
            };

            await _metricsStore.RecordCatchAsync(catchEntry);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record evidence catch for {Source}", context.SourceLabel);
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeContentHash(string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
