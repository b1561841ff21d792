namespace Belrorex.Loft.Metrics;

/// <summary>
/// Per-tier retention policy for the metrics pipeline. Defaults: 7 days of
/// raw bins, 90 days of hourly aggregates, 1 year of daily rollups and 90
/// days of alert history.
///
/// <para>
/// HourlyRetention/DailyRetention/AlertRetention are the per-host aggregate
/// and alert tiers. The FlowHourly/FlowDaily/FlowSeries tiers correspond to
/// the flow tables; the Acceptance* tiers and ChangeMarkerRetention
/// correspond to the traffic-acceptance tables. The series and change
/// marker tiers default to 400 days.
/// </para>
/// </summary>
public record RetentionPolicy {
	/// <summary>
	/// Set only through an initializer or a with-expression. Nothing here checks that a span is
	/// positive, or that finer tiers are kept shorter than coarser ones.
	/// </summary>
	public TimeSpan RawRetention { get; init; } = TimeSpan.FromDays(7);
	public TimeSpan HourlyRetention { get; init; } = TimeSpan.FromDays(90);
	/// <summary>
	/// A fixed 365 days, not a calendar year: across a leap day the window ends one day after the
	/// same date a year earlier.
	/// </summary>
	public TimeSpan DailyRetention { get; init; } = TimeSpan.FromDays(365);
	public TimeSpan AlertRetention { get; init; } = TimeSpan.FromDays(90);
	/// <summary>Flow tier: hourly rollups (default 90 days).</summary>
	public TimeSpan FlowHourlyRetention { get; init; } = TimeSpan.FromDays(90);
	/// <summary>Flow tier: daily rollups (default 365 days).</summary>
	public TimeSpan FlowDailyRetention { get; init; } = TimeSpan.FromDays(365);
	/// <summary>Flow tier: series aggregates (default 400 days).</summary>
	public TimeSpan FlowSeriesRetention { get; init; } = TimeSpan.FromDays(400);
	/// <summary>Acceptance tier: hourly rollups (default 90 days).</summary>
	public TimeSpan AcceptanceHourlyRetention { get; init; } = TimeSpan.FromDays(90);
	/// <summary>Acceptance tier: per-reason hourly rollups (default 90 days).</summary>
	public TimeSpan AcceptanceReasonRetention { get; init; } = TimeSpan.FromDays(90);
	/// <summary>Acceptance tier: series aggregates (default 400 days).</summary>
	public TimeSpan AcceptanceSeriesRetention { get; init; } = TimeSpan.FromDays(400);
	/// <summary>Acceptance tier: pending records (default 7 days).</summary>
	public TimeSpan AcceptancePendingRetention { get; init; } = TimeSpan.FromDays(7);
	/// <summary>Acceptance tier: change markers (default 400 days).</summary>
	public TimeSpan ChangeMarkerRetention { get; init; } = TimeSpan.FromDays(400);
}
