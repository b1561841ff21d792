/*
 * Immutable outcome of one trend rule check, with optional context that defaults to null.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Trends;

public record TrendAlertEvaluation(
    bool ShouldAlert,
    string RuleType,
    string Severity,
    string Summary,
    TrendContext? Context = null
);
