using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Identifies the loft report templates. Values are the stable identifiers
/// persisted with schedules and surfaced to operators — change only with a
/// matching definition migration.
/// </summary>
public static class ReportTemplateNames
{
    /// <summary>
    /// Changing any of these values breaks persisted schedules unless their definitions are
    /// migrated to match.
    /// </summary>
    public const string InterfaceHealth = "interface-health";
    public const string TradingPartnerScorecard = "partner-scorecard";
    public const string SlaCompliance = "sla-compliance";
}

/// <summary>
/// A loft report template. Each builds a format-independent
/// <see cref="ReportContent"/> from analytics-engine queries over a reporting
/// window; a renderer then emits it as HTML, PDF, or Excel from the shared
/// content model.
/// </summary>
public interface IReportTemplate
{
    /// <summary>Stable definition identifier; must match a <see cref="ReportTemplateNames"/> value.</summary>
    string TemplateName { get; }

    /// <summary>Operator-facing template name.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Content depends only on the supplied window and definition, so one build serves every
    /// renderer.
    /// </summary>
    Task<Result<ReportContent>> BuildContentAsync(
        IAnalyticsQueryEngine queryEngine,
        ReportDefinition definition,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct = default);
}
