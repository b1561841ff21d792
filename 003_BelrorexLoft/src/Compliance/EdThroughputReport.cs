using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Emergency department throughput report: length of stay from ED arrival (an admission with
/// patient class "E") to the patient's next discharge, for arrivals within the period.
/// </summary>
public sealed class EdThroughputReport : IEdThroughputReport
{
    public ReportContent Generate(
        IReadOnlyList<ComplianceEvent> events,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd)
    {
        // Arrivals are filtered to the period; discharges are not, so a stay that ends after the
        // period still counts for its arrival.
        var arrivals = events.OfType<AdmissionEvent>()
            .Where(a => a.PatientClass == "E" && a.Timestamp >= periodStart && a.Timestamp < periodEnd)
            .OrderBy(a => a.Timestamp)
            .ToList();
        var dischargesByPatient = events.OfType<DischargeEvent>()
            .GroupBy(d => d.PatientId)
            .ToDictionary(g => g.Key, g => g.OrderBy(d => d.DischargeTimestamp).ToList());

        // A visit ends at the first discharge at or after its arrival; visits without one stay open.
        var stays = new List<(AdmissionEvent Arrival, double Minutes)>();
        foreach (var arrival in arrivals)
        {
            if (!dischargesByPatient.TryGetValue(arrival.PatientId, out var discharges))
                continue;
            var discharge = discharges.FirstOrDefault(d => d.DischargeTimestamp >= arrival.Timestamp);
            if (discharge is not null)
                stays.Add((arrival, (discharge.DischargeTimestamp - arrival.Timestamp).TotalMinutes));
        }

        var minutes = stays.Select(s => s.Minutes).ToList();
        var sections = new List<ReportSection>
        {
            new SummaryMetricSection
            {
                Title = "ED Throughput Summary",
                Metrics = new List<KeyValuePair<string, string>>
                {
                    new("ED Visits", arrivals.Count.ToString()),
                    new("Discharged Visits", stays.Count.ToString()),
                    new("Mean Length of Stay", $"{(minutes.Count > 0 ? minutes.Average() : 0):F0} min"),
                    new("Median Length of Stay", $"{LabTurnaroundReport.Median(minutes):F0} min"),
                    new("90th Percentile Length of Stay", $"{Percentile90(minutes):F0} min"),
                    new("Period", $"{periodStart:yyyy-MM-dd} to {periodEnd:yyyy-MM-dd}")
                }
            }
        };

        var byAgeGroup = stays
            .GroupBy(s => s.Arrival.AgeGroup ?? "Unknown")
            .OrderByDescending(g => g.Count())
            .Select(g => (IReadOnlyList<string>)new[]
            {
                g.Key,
                g.Count().ToString(),
                $"{g.Average(s => s.Minutes):F0} min",
                $"{Percentile90(g.Select(s => s.Minutes).ToList()):F0} min"
            })
            .ToList();

        if (byAgeGroup.Count > 0)
        {
            sections.Add(new TableSection
            {
                Title = "Length of Stay by Age Group",
                Headers = new[] { "Age Group", "Visits", "Mean LOS", "P90 LOS" },
                Rows = byAgeGroup
            });
        }

        return new ReportContent
        {
            Title = "ED Throughput Report",
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        };
    }

    /// <summary>
    /// Nearest-rank 90th percentile; 0 for no values.
    /// </summary>
    private static double Percentile90(List<double> values)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        var rank = (int)Math.Ceiling(0.9 * sorted.Count);
        return sorted[rank - 1];
    }
}
