/*
 * An init-only record carries organisation-level SLA counts and uptime alongside a list of
 * per-interface SLA reports.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Org-level SLA dashboard — all interfaces rolled up.
/// </summary>
public record OrgSlaOverviewResponse
{
    public Guid OrgId { get; init; }
    public int InterfaceCount { get; init; }
    public int CompliantCount { get; init; }
    public int ViolatingCount { get; init; }
    public double OverallUptimePercent { get; init; }
    public int TotalBreaches { get; init; }
    /// <summary>
    /// Starts as an empty array, so readers get an empty list rather than null when no reports are
    /// set.
    /// </summary>
    public IReadOnlyList<SlaReportResponse> InterfaceReports { get; init; } = Array.Empty<SlaReportResponse>();
}
