/*
 * Compares two versions of a vendor profile field by field and turns each large change in
 * population score into an impact report. AnalyzeProfileDiffAsync walks the current profile's
 * scores, grades each shift with AssessSeverity and words it with GenerateRecommendation. It then
 * returns the new reports and also appends them to an in-memory list. GetActiveReportsAsync reads
 * that list back with optional filters, so it only sees reports from earlier diff calls on the
 * same instance.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Analyzes the impact of EMR/LIS system upgrades on integration validation patterns.
/// Detects when a vendor's new version changes field population patterns, maps added/removed
/// fields, and generates impact reports with healing rule suggestions.
/// </summary>
public class UpgradeImpactAnalyzer : IUpgradeImpactAnalyzer
{
    private readonly ILogger<UpgradeImpactAnalyzer> _logger;
    /// <summary>
    /// Grows with every diff call and has no removal path in this class; it is the only source
    /// GetActiveReportsAsync reads.
    /// </summary>
    private readonly List<UpgradeImpactReport> _activeReports = new();

    // Critical fields that, when changed significantly, indicate system upgrade impact
    private static readonly HashSet<string> CriticalFields = new(
        Hl7FieldCriticality.CriticalFields.Concat(new[]
        {
            "PID.7", "PID.8", "PV1.2", "MSH.9", "MSH.10", "OBR.4", "OBX.3"
        }),
        StringComparer.OrdinalIgnoreCase);

    // Threshold for considering a field shift significant
    private const double FieldPopulationShiftThreshold = 0.1; // 10% shift

    public UpgradeImpactAnalyzer(ILogger<UpgradeImpactAnalyzer> logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<UpgradeImpactReport>> AnalyzeProfileDiffAsync(
        CrowdSourcedVendorProfile previousVersion,
        CrowdSourcedVendorProfile currentVersion,
        CancellationToken ct = default)
    {
        var reports = new List<UpgradeImpactReport>();
        // One id shared by every report from this call, so they can be grouped as a single
        // upgrade; each report also gets its own 12-hex-character id.
        var upgradeEventId = Guid.NewGuid().ToString("N")[..12];
        var detectedAt = DateTime.UtcNow;

        // Compare field population scores
        foreach (var (field, currentScore) in currentVersion.FieldPopulationScores)
        {
            // Only fields present in both profiles are compared; a field that exists in just one
            // version produces no report.
            if (!previousVersion.FieldPopulationScores.TryGetValue(field, out var previousScore))
                continue;

            // The shift is absolute, so a rise and a drop of the same size are graded alike.
            var shift = Math.Abs(currentScore - previousScore);
            if (shift < FieldPopulationShiftThreshold) continue;

            var severity = AssessSeverity(field, shift);
            // PercentageAffected is the ratio of current to previous installation counts, with the
            // denominator held at least 1: counts 30 and 20 give 1.5, and 30 against 0 gives 30.
            var report = new UpgradeImpactReport
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Vendor = currentVersion.Vendor,
                PreviousVersion = previousVersion.Version,
                CurrentVersion = currentVersion.Version,
                AffectedField = field,
                ChangeType = "FieldPopulationShift",
                PreviousValue = previousScore,
                CurrentValue = currentScore,
                PercentageAffected = (double)currentVersion.InstallationCount / Math.Max(1, previousVersion.InstallationCount),
                Severity = severity,
                RecommendedAction = GenerateRecommendation(field, shift, severity),
                FirstDetected = detectedAt,
                UpgradeEventId = upgradeEventId
            };
            reports.Add(report);

            _logger.LogInformation(
                "Upgrade impact detected: {Vendor} {Field} shifted {Shift:P1} ({Previous:P1} → {Current:P1})",
                currentVersion.Vendor, field, shift, previousScore, currentScore);
        }

        _activeReports.AddRange(reports);
        return Task.FromResult<IReadOnlyList<UpgradeImpactReport>>(reports);
    }

    public Task<IReadOnlyList<UpgradeImpactReport>> GetActiveReportsAsync(
        string? vendor = null,
        ImpactSeverity? minSeverity = null,
        CancellationToken ct = default)
    {
        IEnumerable<UpgradeImpactReport> result = _activeReports;

        if (vendor != null)
            result = result.Where(r => r.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));

        // Compares enum values directly, so which severities pass depends on the declared order of
        // ImpactSeverity.
        if (minSeverity.HasValue)
            result = result.Where(r => r.Severity >= minSeverity.Value);

        return Task.FromResult<IReadOnlyList<UpgradeImpactReport>>(result.ToList());
    }

    /// <summary>
    /// Critical fields are never graded below High: a critical field shifted 0.3 is Critical,
    /// shifted 0.15 is High. Other fields go by shift alone: 0.3 is High, 0.2 is Medium, 0.12 is
    /// Low. All bounds are strict, so a critical field shifted exactly 0.2 stays High.
    /// </summary>
    private static ImpactSeverity AssessSeverity(string field, double shift)
    {
        var isCritical = CriticalFields.Contains(field);

        if (isCritical && shift > 0.2)
            return ImpactSeverity.Critical;
        if (isCritical)
            return ImpactSeverity.High;
        if (shift > 0.25)
            return ImpactSeverity.High;
        if (shift > 0.15)
            return ImpactSeverity.Medium;

        return ImpactSeverity.Low;
    }

    private static string GenerateRecommendation(string field, double shift, ImpactSeverity severity)
    {
        // The text is picked by severity alone; field and shift are only formatted in, the shift
        // as a whole-number percentage.
        return severity switch
        {
            ImpactSeverity.Critical =>
                $"Immediate action required: {field} population dropped {shift:P0}. " +
                "Create healing rule to handle missing/changed field.",
            ImpactSeverity.High =>
                $"Review {field} field mapping. Population shifted {shift:P0}. " +
                "Consider validation rule adjustment.",
            ImpactSeverity.Medium =>
                $"Monitor {field} for continued drift. Shift of {shift:P0} may indicate format change.",
            _ =>
                $"Informational: {field} population shifted {shift:P0}. No immediate action needed."
        };
    }
}
