/*
 * Runs each registered trend rule in turn against the shared data provider. Each evaluation that
 * asks to alert becomes a LoftAlert, which is enriched when the rule supplied context, then sent
 * to all providers through the registry and collected. Any exception in a rule, in enrichment or
 * in sending is logged, and the loop moves on to the next rule; the returned alerts keep rule
 * order.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Trends;

public class TrendAlertEvaluator : ITrendAlertEvaluator
{
    private readonly IEnumerable<ITrendAlertRule> _rules;
    private readonly ITrendDataProvider _dataProvider;
    private readonly IAlertEnrichmentService _enrichmentService;
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly ILogger<TrendAlertEvaluator> _logger;

    public TrendAlertEvaluator(
        IEnumerable<ITrendAlertRule> rules,
        ITrendDataProvider dataProvider,
        IAlertEnrichmentService enrichmentService,
        IAlertProviderRegistry alertRegistry,
        ILogger<TrendAlertEvaluator> logger)
    {
        _rules = rules;
        _dataProvider = dataProvider;
        _enrichmentService = enrichmentService;
        _alertRegistry = alertRegistry;
        _logger = logger;
    }

    public async Task<IReadOnlyList<LoftAlert>> EvaluateAllAsync(CancellationToken ct = default)
    {
        var firedAlerts = new List<LoftAlert>();

        foreach (var rule in _rules)
        {
            try
            {
                var evaluation = await rule.EvaluateAsync(_dataProvider, ct);
                // Only alerting evaluations continue; the alert built next has no file path, zero
                // errors, a warning count of 1 only when severity is exactly "Warning", and a
                // message type such as TREND_TREND for rule type Trend.
                if (!evaluation.ShouldAlert) continue;

                // Create a synthetic LoftAlert for trend alerts
                var alert = new LoftAlert
                {
                    FilePath = string.Empty,
                    Severity = evaluation.Severity,
                    Summary = evaluation.Summary,
                    Timestamp = DateTime.UtcNow,
                    ErrorCount = 0,
                    WarningCount = evaluation.Severity is "Warning" ? 1 : 0,
                    MessageType = $"TREND_{evaluation.RuleType.ToUpperInvariant()}",
                    Details = new List<string>()
                };

                // Enrich if context available
                if (evaluation.Context != null)
                {
                    // The returned alert replaces the local one, so the enriched version is the
                    // one sent and returned.
                    alert = await _enrichmentService.EnrichAlertAsync(alert, evaluation.Context, ct);
                }

                // Send through existing alert pipeline
                await _alertRegistry.SendAlertToAllAsync(alert, ct);
                // Added only after sending finishes, so an alert whose send throws is left out of
                // the result.
                firedAlerts.Add(alert);
            }
            catch (Exception ex)
            {
                // Any exception, a cancellation one included, ends up here, so one failing rule
                // does not stop the rest.
                _logger.LogError(ex, "Error evaluating trend rule {RuleType}", rule.RuleType);
            }
        }

        return firedAlerts.AsReadOnly();
    }
}
