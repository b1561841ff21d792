/*
 * Contract that returns an alert enriched with the given trend context.
 */
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Trends;

public interface IAlertEnrichmentService
{
    Task<LoftAlert> EnrichAlertAsync(LoftAlert alert, TrendContext context, CancellationToken ct = default);
}
