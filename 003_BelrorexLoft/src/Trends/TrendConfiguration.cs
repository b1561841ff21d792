/*
 * Immutable trend-analysis settings whose init-only properties default to an EMA alpha of 0.3, a
 * 25 percent deviation threshold, a 2.5 baseline sigma threshold, and all three alert kinds
 * enabled.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Trends;

public record TrendConfiguration
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<DateTime> CustomHolidays { get; init; } = Array.Empty<DateTime>();
    public double DefaultEmaAlpha { get; init; } = 0.3;
    public double TrendDeviationThresholdPercent { get; init; } = 25.0;
    public double BaselineSigmaThreshold { get; init; } = 2.5;
    public CusumParameters CusumParameters { get; init; } = new();
    public bool EnableTrendAlerts { get; init; } = true;
    public bool EnableBaselineAlerts { get; init; } = true;
    public bool EnableChangePointAlerts { get; init; } = true;
}
