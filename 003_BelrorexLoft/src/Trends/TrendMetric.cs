/*
 * Enums naming which trend metric is measured and the direction it moves in.
 */
namespace Belrorex.Loft.Trends;

public enum TrendMetric
{
    Volume,
    ErrorCount,
    ErrorRate,
    SuccessCount
}

public enum TrendDirection
{
    Increasing,
    Decreasing,
    Stable
}
