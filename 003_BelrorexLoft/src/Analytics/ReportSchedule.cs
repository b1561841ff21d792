/*
 * Immutable records that describe a scheduled report and the content it produces. A ReportSchedule
 * pairs a cron expression and recipients with a ReportDefinition that filters the data, while
 * ReportContent holds a reporting period and a list of sections built from the ReportSection
 * kinds.
 */
namespace Belrorex.Loft.Analytics;

/// <summary>
/// A scheduled report definition.
/// </summary>
public record ReportSchedule
{
    /// <summary>
    /// Each new instance gets a fresh random Guid unless an initializer sets one, while a `with`
    /// copy keeps the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrgId { get; init; }
    public required string Name { get; init; }
    public required string CronExpression { get; init; }
    public required ReportDefinition Definition { get; init; }
    public IReadOnlyList<string> Recipients { get; init; } = Array.Empty<string>();
    public string Format { get; init; } = "html";
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Taken from the UTC clock when the record is constructed.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Both run times stay null until set, and nothing here derives them from CronExpression.
    /// </summary>
    public DateTime? LastRunAt { get; init; }
    public DateTime? NextRunAt { get; init; }
}

/// <summary>
/// Defines the data to include in a report.
/// </summary>
public record ReportDefinition
{
    public string Template { get; init; } = "overview";
    public Guid? InterfaceId { get; init; }
    /// <summary>
    /// Nullable and separate from ReportSchedule.OrgId, and the records do not tie the two
    /// together.
    /// </summary>
    public Guid? OrgId { get; init; }
    public string? MessageType { get; init; }
    /// <summary>
    /// Defaults to 24 hours when it is not set.
    /// </summary>
    public TimeSpan LookbackWindow { get; init; } = TimeSpan.FromHours(24);
}

/// <summary>
/// Report content made up of titled sections.
/// </summary>
public record ReportContent
{
    public required string Title { get; init; }
    public required DateTimeOffset PeriodStart { get; init; }
    public required DateTimeOffset PeriodEnd { get; init; }
    public required DateTimeOffset GeneratedAt { get; init; }
    public required IReadOnlyList<ReportSection> Sections { get; init; }
}

/// <summary>
/// Abstract, so a section instance is always one of its derived records.
/// </summary>
public abstract record ReportSection
{
    public required string Title { get; init; }
}

public record TableSection : ReportSection
{
    public required IReadOnlyList<string> Headers { get; init; }
    /// <summary>
    /// Nothing here forces each row's length to match the number of Headers.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<string>> Rows { get; init; }
}

public record TimeSeriesSection : ReportSection
{
    public required string Metric { get; init; }
    public required IReadOnlyList<TimeSeriesDataPoint> DataPoints { get; init; }
}

public record TopNSection : ReportSection
{
    public required IReadOnlyList<TopNItem> Items { get; init; }
}

public record SummaryMetricSection : ReportSection
{
    /// <summary>
    /// A list of pairs rather than a dictionary keeps insertion order and allows duplicate keys.
    /// </summary>
    public required IReadOnlyList<KeyValuePair<string, string>> Metrics { get; init; }
}
