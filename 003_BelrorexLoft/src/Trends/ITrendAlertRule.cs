/*
 * One trend rule, identified by its type and evaluated against a trend data provider.
 */
namespace Belrorex.Loft.Trends;

public interface ITrendAlertRule
{
    string RuleType { get; }
    Task<TrendAlertEvaluation> EvaluateAsync(ITrendDataProvider dataProvider, CancellationToken ct = default);
}
