/*
 * Computes a 30-day readmission report from a list of compliance events. Generate picks non-ED
 * admissions and the period's discharges. FindReadmissions matches each admission with the same
 * patient's latest earlier discharge. Generate then builds a summary section and, when there are
 * rows, tables by chapter via GetIcd10Chapter and by age group. No state is kept between calls.
 */
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// 30-day readmission rate report:
/// - % of discharges readmitted within 30 days
/// - Broken down by ICD-10 chapter codes and age group
/// - Filters out emergency department (ED) patients
/// </summary>
public sealed class ReadmissionRateReport : IReadmissionRateReport
{
    /// <summary>
    /// Inclusive upper bound compared against fractional TotalDays, so a gap of exactly 30.0 days
    /// counts but 30.01 does not.
    /// </summary>
    private const int ReadmissionWindowDays = 30;

    public ReportContent Generate(IReadOnlyList<ComplianceEvent> events, DateTimeOffset periodStart, DateTimeOffset periodEnd)
    {
        // Filter out ED patients
        var admissions = events.OfType<AdmissionEvent>()
            .Where(a => a.PatientClass != "E")
            .OrderBy(a => a.Timestamp)
            .ToList();

        // Only discharges from periodStart up to, not including, periodEnd count toward the rate's
        // denominator; a readmission after periodEnd still counts.
        var discharges = events.OfType<DischargeEvent>()
            .Where(d => d.DischargeTimestamp >= periodStart && d.DischargeTimestamp < periodEnd)
            .OrderBy(d => d.DischargeTimestamp)
            .ToList();

        var readmissions = FindReadmissions(admissions, discharges);
        var totalDischarged = discharges.Count;
        var readmissionCount = readmissions.Count;
        // Example: 3 readmissions over 40 discharges gives 7.5, shown as 7.5%. With no discharges
        // the rate is 0 instead of dividing by zero. Each qualifying admission counts on its own,
        // so two admissions after one discharge add 2.
        var readmissionRate = totalDischarged > 0 ? (double)readmissionCount / totalDischarged * 100.0 : 0;

        var sections = new List<ReportSection>();

        // Summary metrics
        sections.Add(new SummaryMetricSection
        {
            Title = "30-Day Readmission Summary",
            Metrics = new List<KeyValuePair<string, string>>
            {
                new("Total Discharges", totalDischarged.ToString()),
                new("Readmissions (30-day)", readmissionCount.ToString()),
                new("Readmission Rate", $"{readmissionRate:F1}%"),
                new("Period", $"{periodStart:yyyy-MM-dd} to {periodEnd:yyyy-MM-dd}")
            }
        });

        // By ICD-10 chapter
        var byChapter = readmissions
            .SelectMany(r => r.DiagnosisCodes.Select(c => new { Chapter = GetIcd10Chapter(c), Code = c }))
            .GroupBy(x => x.Chapter)
            .OrderByDescending(g => g.Count())
            .Select(g => (IReadOnlyList<string>)new List<string> { g.Key, g.Count().ToString(), $"{(double)g.Count() / Math.Max(readmissionCount, 1) * 100:F1}%" })
            .ToList();

        // Every diagnosis code of a readmission is counted, so one readmission with codes in two
        // chapters adds to both rows. The percentages, taken over readmissions, can then total
        // more than 100%.
        if (byChapter.Count > 0)
        {
            sections.Add(new TableSection
            {
                Title = "Readmissions by ICD-10",
                Headers = new[] { "ICD-10 Chapter", "Count", "% of Readmissions" },
                Rows = byChapter
            });
        }

        // By age group
        var byAgeGroup = readmissions
            .GroupBy(r => r.AgeGroup ?? "Unknown")
            .OrderByDescending(g => g.Count())
            .Select(g => (IReadOnlyList<string>)new List<string> { g.Key, g.Count().ToString() })
            .ToList();

        // Readmissions with a null AgeGroup fall under Unknown, so this table appears whenever
        // there is at least one readmission.
        if (byAgeGroup.Count > 0)
        {
            sections.Add(new TableSection
            {
                Title = "Readmissions by Age Group",
                Headers = new[] { "Age Group", "Count" },
                Rows = byAgeGroup
            });
        }

        // GeneratedAt takes the current UTC time, so two calls with the same input differ in that
        // field.
        return new ReportContent
        {
            Title = "30-Day Readmission Rate Report",
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        };
    }

    /// <summary>
    /// Find readmissions: admissions within 30 days after a prior discharge.
    /// </summary>
    internal static List<AdmissionEvent> FindReadmissions(List<AdmissionEvent> admissions, List<DischargeEvent> discharges)
    {
        var results = new List<AdmissionEvent>();
        // Each patient's discharges are kept in ascending time so that LastOrDefault below returns
        // the latest discharge before an admission.
        var dischargeByPatient = discharges
            .GroupBy(d => d.PatientId)
            .ToDictionary(g => g.Key, g => g.OrderBy(d => d.DischargeTimestamp).ToList());

        foreach (var admission in admissions)
        {
            // Admissions of patients with no discharge in the period are skipped.
            if (dischargeByPatient.TryGetValue(admission.PatientId, out var priorDischarges))
            {
                var lastDischarge = priorDischarges.LastOrDefault(d => d.DischargeTimestamp < admission.Timestamp);
                if (lastDischarge != null)
                {
                    // Example: a discharge on day 1 at 10:00 and an admission on day 20 at 10:00
                    // give 19.0 days, a readmission. Only the latest earlier discharge is
                    // measured.
                    var daysBetween = (admission.Timestamp - lastDischarge.DischargeTimestamp).TotalDays;
                    if (daysBetween <= ReadmissionWindowDays && daysBetween > 0)
                    {
                        results.Add(admission);
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Map ICD-10 first character to chapter.
    /// </summary>
    internal static string GetIcd10Chapter(string code)
    {
        if (string.IsNullOrEmpty(code))
            return "Unknown";

        // Only the first character decides the chapter, case-insensitively; letters without a case
        // here, such as P, Q or U, map to Other.
        var first = char.ToUpper(code[0]);
        return first switch
        {
            'A' or 'B' => "A00-B99 Infectious",
            'C' or 'D' => "C00-D89 Neoplasms/Blood",
            'E' => "E00-E89 Endocrine",
            'F' => "F01-F99 Mental",
            'G' => "G00-G99 Nervous",
            'H' => "H00-H95 Eye/Ear",
            'I' => "I00-I99 Circulatory",
            'J' => "J00-J99 Respiratory",
            'K' => "K00-K95 Digestive",
            'L' => "L00-L99 Skin",
            'M' => "M00-M99 Musculoskeletal",
            'N' => "N00-N99 Genitourinary",
            'O' => "O00-O9A Pregnancy",
            'R' => "R00-R99 Symptoms",
            'S' or 'T' => "S00-T88 Injury",
            'Z' => "Z00-Z99 Factors",
            _ => "Other"
        };
    }
}
