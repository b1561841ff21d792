using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Trends;

/// <summary>
/// Adds the trend behind an alert to its detail lines: the rule's description, the baseline
/// against the current value with the deviation and direction, and the recent values the rule
/// looked at. The input alert is left unchanged; a copy is returned.
/// </summary>
public class AlertEnrichmentService : IAlertEnrichmentService
{
    public Task<LoftAlert> EnrichAlertAsync(LoftAlert alert, TrendContext context, CancellationToken ct = default)
    {
        var details = new List<string>(alert.Details)
        {
            context.Description,
            $"Baseline {context.BaselineValue:F1}, current {context.CurrentValue:F1} " +
            $"({context.PercentDeviation:+0.0;-0.0;0.0}%, {context.Direction})"
        };

        if (context.SparklineData.Count > 0)
            details.Add("Recent values: " + string.Join(", ", context.SparklineData.Select(v => v.ToString("F1"))));

        return Task.FromResult(alert with { Details = details });
    }
}
