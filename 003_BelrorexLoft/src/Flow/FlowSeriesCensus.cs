namespace Belrorex.Loft.Flow;

/// <summary>
/// The series-budget census: the modelling tier's own budget (distinct
/// <see cref="FlowKey" /> series across the base tier) together with the row counts of
/// the persisted tiers.
/// </summary>
public sealed record FlowSeriesCensus
{
    /// <summary>Distinct series currently modelled — the number a budget bounds.</summary>
    public required int SeriesCount { get; init; }

    /// <summary>The configured budget.</summary>
    public required int SeriesBudget { get; init; }

    /// <summary>
    /// <see cref="SeriesCount" /> broken out by standard — a debugging aid: "which
    /// standard blew the budget" is a one-line query instead of a table scan. Empty when
    /// nothing is modelled yet.
    /// </summary>
    public IReadOnlyDictionary<string, int> SeriesByStandard { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Series folded into an <see cref="FlowKey.UnknownSource" /> overflow bucket rather
    /// than refused.
    /// </summary>
    public int OverflowSeriesCount { get; init; }

    /// <summary>Total rows across the hourly base tier — the persistence-pressure signal.</summary>
    public long HourlyRowCount { get; init; }

    /// <summary>Total rows across the daily rollup tier.</summary>
    public long DailyRowCount { get; init; }

    /// <summary>True when the modelled series have reached the budget.</summary>
    public bool AtBudget => SeriesCount >= SeriesBudget;
}
