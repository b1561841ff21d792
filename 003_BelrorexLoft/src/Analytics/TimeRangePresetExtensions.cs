/*
 * Turns a preset into a time window that ends at the current UTC time and reaches back by the
 * preset's span.
 */
namespace Belrorex.Loft.Analytics;

/// <summary>
/// Converts <see cref="TimeRangePreset"/> to a concrete <see cref="DateTimeOffset"/> range.
/// </summary>
public static class TimeRangePresetExtensions
{
    public static (DateTimeOffset From, DateTimeOffset To) ToRange(this TimeRangePreset preset)
    {
        var to = DateTimeOffset.UtcNow;
        // Presets without a matching arm fall back to a 24-hour window.
        var from = preset switch
        {
            TimeRangePreset.Last24Hours => to.AddHours(-24),
            TimeRangePreset.Last7Days => to.AddDays(-7),
            TimeRangePreset.Last30Days => to.AddDays(-30),
            TimeRangePreset.Last90Days => to.AddDays(-90),
            _ => to.AddHours(-24)
        };
        return (from, to);
    }
}
