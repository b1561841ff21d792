namespace Belrorex.Loft.Analytics;

/// <summary>
/// Report output format.
/// </summary>
public enum ReportFormat
{
    Html,
    Pdf,
    Excel
}

/// <summary>
/// Preset time ranges for report generation.
/// </summary>
public enum TimeRangePreset
{
    Last24Hours,
    Last7Days,
    Last30Days,
    Last90Days,
    /// <summary>
    /// The caller supplies an explicit start and end instead of a preset range.
    /// </summary>
    Custom
}
