/*
 * Builds a lab turnaround report from compliance events. It keeps orders timestamped in the
 * half-open period, pairs each one with the earliest result that has the same order id, and
 * measures the minutes between them. It drops pairs whose result comes before the order. The
 * matched pairs then feed a summary section and up to two tables, with Median supplying the middle
 * values. The class holds no state, so each call stands alone.
 */
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Generates a lab turnaround time (TAT) report by matching order events with
/// their corresponding result events and measuring the elapsed time.
/// </summary>
public sealed class LabTurnaroundReport : ILabTurnaroundReport
{
    private const int StatTargetMinutes = 60;

    public ReportContent Generate(
        IReadOnlyList<ComplianceEvent> events,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd)
    {
        // Match orders to results by order_id
        var orders = events.OfType<OrderEvent>()
            .Where(o => o.Timestamp >= periodStart && o.Timestamp < periodEnd)
            .ToList();
        // Results are not limited to the period. When an order id has several results, only the
        // one with the earliest ResultTimestamp is kept, so TAT means time to first result.
        var resultsByOrderId = events.OfType<ResultEvent>()
            .ToList()
            .GroupBy(r => r.OrderId)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.ResultTimestamp).First());

        // Calculate TAT for each matched pair
        var turnarounds = new List<(OrderEvent Order, ResultEvent Result, double TatMinutes)>();

        foreach (var order in orders)
        {
            if (resultsByOrderId.TryGetValue(order.OrderId, out var result))
            {
                // Example: an order at 10:00 with a result at 10:45 gives a TAT of 45.0 minutes.
                var tat = (result.ResultTimestamp - order.Timestamp).TotalMinutes;
                // A negative span means the result is stamped before the order, so the pair is
                // skipped. That order still counts in Total Orders but not in Matched Results.
                if (tat >= 0)
                {
                    turnarounds.Add((order, result, tat));
                }
            }
        }

        var sections = new List<ReportSection>();

        var totalOrders = orders.Count;
        var resultedOrders = turnarounds.Count;
        // With no matched pairs, the mean and median are reported as 0 rather than calling Average
        // on an empty sequence.
        var avgTat = turnarounds.Count > 0 ? turnarounds.Average(t => t.TatMinutes) : 0;
        var medianTat = turnarounds.Count > 0 ? Median(turnarounds.Select(t => t.TatMinutes).ToList()) : 0;

        var statOrders = turnarounds.Where(t => t.Order.Priority == "S").ToList();
        var statWithinTarget = statOrders.Count(t => t.TatMinutes <= StatTargetMinutes);
        // Example: with 4 matched STAT orders and 3 of them at 60 minutes or less, the rate is 3 /
        // 4 * 100 = 75.0. A TAT of exactly 60 counts as within target.
        var statComplianceRate = statOrders.Count > 0 ? (double)statWithinTarget / statOrders.Count * 100 : 0;

        sections.Add(new SummaryMetricSection
        {
            Title = "Lab Turnaround Time Summary",
            Metrics = new List<KeyValuePair<string, string>>
            {
                new("Total Orders", totalOrders.ToString()),
                new("Matched Results", resultedOrders.ToString()),
                new("Mean TAT", $"{avgTat:F0} min"),
                new("Median TAT", $"{medianTat:F0} min"),
                new("STAT Orders", statOrders.Count.ToString()),
                new("STAT Within 60 min", $"{statWithinTarget} ({statComplianceRate:F1}%)"),
                new("Period", $"{periodStart:yyyy-MM-dd} to {periodEnd:yyyy-MM-dd}")
            }
        });

        // TAT by lab type
        var byLabType = turnarounds
            .GroupBy(t => t.Order.LabType ?? "Unknown")
            .OrderByDescending(g => g.Count())
            .Select(g => (IReadOnlyList<string>)new[]
            {
                g.Key,
                g.Count().ToString(),
                $"{g.Average(t => t.TatMinutes):F0} min",
                $"{Median(g.Select(t => t.TatMinutes).ToList()):F0} min"
            })
            .ToList();

        // Rows group a null LabType under "Unknown" and put the busiest lab type first. The table
        // is only added when there is at least one matched pair.
        if (byLabType.Count > 0)
        {
            sections.Add(new TableSection
            {
                Title = "TAT by Lab Type",
                Headers = new[] { "Lab Type", "Count", "Mean TAT", "Median TAT" },
                Rows = byLabType
            });
        }

        // TAT by priority
        var byPriority = turnarounds
            .GroupBy(t => t.Order.Priority)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Every code other than "S" or "A", including null, is labelled Routine. Each
                // distinct code still gets its own row.
                var priorityLabel = g.Key switch { "S" => "STAT", "A" => "ASAP", _ => "Routine" };
                return (IReadOnlyList<string>)new[]
                {
                    priorityLabel,
                    g.Count().ToString(),
                    $"{g.Average(t => t.TatMinutes):F0} min",
                };
            })
            .ToList();

        if (byPriority.Count > 0)
        {
            sections.Add(new TableSection
            {
                Title = "TAT by Priority",
                Headers = new[] { "Priority", "Count", "Mean TAT" },
                Rows = byPriority
            });
        }

        // GeneratedAt takes the current UTC time, so two calls with the same input differ in this
        // field.
        return new ReportContent
        {
            Title = "Lab Turnaround Time Report",
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        };
    }

    /// <summary>
    /// Sorts a copy, leaving the caller's list unchanged. For an even count it averages the two
    /// middle values, so [1,3,5,7] gives (3+5)/2 = 4. For an odd count it takes the middle one, so
    /// [2,9,4] sorts to [2,4,9] and gives 4.
    /// </summary>
    internal static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;

        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;

        return sorted.Count % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }
}
