/*
 * Contract that runs an evaluation pass and returns the alerts it raises.
 */
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Trends;

public interface ITrendAlertEvaluator
{
    Task<IReadOnlyList<LoftAlert>> EvaluateAllAsync(CancellationToken ct = default);
}
