/*
 * Builds a daily digest from the metrics store: the overall totals, the alert count for the last
 * 24 hours, and up to five hours in that window with the most errors. The same figures are stored
 * in a DigestReport and rendered as an HTML body by GenerateHtml, and the report is stamped with
 * the UTC generation time.
 */
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Alerts;

public class DailyDigestService : IDailyDigestService
{
    private readonly ILoftMetricsStore _metricsStore;

    public DailyDigestService(ILoftMetricsStore metricsStore)
    {
        _metricsStore = metricsStore;
    }

    public async Task<DigestReport> GenerateDigestAsync(CancellationToken cancellationToken = default)
    {
        var metrics = await _metricsStore.GetMetricsAsync();
        var alertCount = await _metricsStore.GetAlertCountAsync(TimeSpan.FromHours(24));
        var hourly = await _metricsStore.GetHourlyMetricsAsync(TimeSpan.FromHours(24));

        // Hours with zero errors are dropped before ranking, so the list can be empty or have
        // fewer than five entries. For example, buckets with 0, 3 and 9 errors give two entries, 9
        // then 3. Ties keep the store's order because OrderByDescending is stable.
        var topFailingHours = hourly
            .Where(b => b.Errors > 0)
            .OrderByDescending(b => b.Errors)
            .Take(5)
            .Select(b => new HourlyDigestEntry
            {
                Hour = b.Hour,
                MessagesProcessed = b.MessagesProcessed,
                Errors = b.Errors
            })
            .ToList();

        // The HTML is built from the same list that goes into the report, so both show the same
        // hours.
        var reportHtml = GenerateHtml(metrics, alertCount, topFailingHours);

        return new DigestReport
        {
            TotalMessagesProcessed = metrics.TotalMessagesProcessed,
            TotalErrors = metrics.TotalErrors,
            TotalSuccesses = metrics.TotalSuccesses,
            ErrorRate = metrics.ErrorRate,
            AlertCount = alertCount,
            TopFailingHours = topFailingHours.AsReadOnly(),
            ReportHtml = reportHtml,
            GeneratedAt = DateTime.UtcNow
        };
    }

    private static string GenerateHtml(LoftMetrics metrics, int alertCount, List<HourlyDigestEntry> topFailing)
    {
        // ErrorRate is not set when the entries are created above, so its value comes from
        // HourlyDigestEntry itself. The rows are joined with no separator.
        var topFailingRows = string.Join("", topFailing.Select(h =>
            $"<tr><td>{h.Hour:yyyy-MM-dd HH:00}</td><td>{h.MessagesProcessed}</td><td>{h.Errors}</td><td>{h.ErrorRate:F1}%</td></tr>"));

        // The Top Failing Hours heading and table appear only when at least one hour had errors;
        // otherwise an empty string is inserted. Error rates print with one decimal place and a
        // percent sign.
        return $@"<!DOCTYPE html>
<html>
<body style=""font-family: Arial, sans-serif; max-width: 600px; margin: 0 auto;"">
  <h2 style=""color: #333;"">Loft Daily Digest</h2>
  <table style=""border-collapse: collapse; width: 100%;"">
    <tr><td style=""padding: 8px; border: 1px solid #ddd;""><strong>Total Messages</strong></td><td style=""padding: 8px; border: 1px solid #ddd;"">{metrics.TotalMessagesProcessed}</td></tr>
    <tr><td style=""padding: 8px; border: 1px solid #ddd;""><strong>Total Errors</strong></td><td style=""padding: 8px; border: 1px solid #ddd;"">{metrics.TotalErrors}</td></tr>
    <tr><td style=""padding: 8px; border: 1px solid #ddd;""><strong>Total Successes</strong></td><td style=""padding: 8px; border: 1px solid #ddd;"">{metrics.TotalSuccesses}</td></tr>
    <tr><td style=""padding: 8px; border: 1px solid #ddd;""><strong>Error Rate</strong></td><td style=""padding: 8px; border: 1px solid #ddd;"">{metrics.ErrorRate:F1}%</td></tr>
    <tr><td style=""padding: 8px; border: 1px solid #ddd;""><strong>Alerts (24h)</strong></td><td style=""padding: 8px; border: 1px solid #ddd;"">{alertCount}</td></tr>
  </table>
  {(topFailing.Count > 0 ? $@"
  <h3 style=""color: #333; margin-top: 24px;"">Top Failing Hours</h3>
  <table style=""border-collapse: collapse; width: 100%;"">
    <tr style=""background-color: #f5f5f5;""><th style=""padding: 8px; border: 1px solid #ddd; text-align: left;"">Hour</th><th style=""padding: 8px; border: 1px solid #ddd; text-align: left;"">Messages</th><th style=""padding: 8px; border: 1px solid #ddd; text-align: left;"">Errors</th><th style=""padding: 8px; border: 1px solid #ddd; text-align: left;"">Error Rate</th></tr>
    {topFailingRows}
  </table>" : "")}
</body>
</html>";
    }
}
