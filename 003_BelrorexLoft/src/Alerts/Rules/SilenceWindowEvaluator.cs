using Belrorex.Loft.Configuration;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Evaluates whether an alert is currently suppressed by a silence window.
///
/// Silence window format:
/// <code>
///   - name: "Change Window Full Suppress"
///     start: "2026-04-22T22:00:00-04:00"
///     end: "2026-04-23T02:00:00-04:00"
///     suppress_severities: ["critical"]
///     interfaces: ["*"]
/// </code>
///
/// Also supports recurring schedules:
/// <code>
///   - name: "Weekly Maintenance"
///     schedule: "Wed 02:00-04:00"
///     suppress_severities: []
///     interfaces: ["*"]
/// </code>
/// </summary>
public partial class SilenceWindowEvaluator : ISilenceWindowEvaluator
{
    /// <summary>
    /// LoadWindows replaces the whole list reference, so a read in IsSilenced sees either the old
    /// list or the new one.
    /// </summary>
    private IReadOnlyList<SilenceWindowDefinition> _windows = Array.Empty<SilenceWindowDefinition>();

    public void LoadWindows(IReadOnlyList<SilenceWindowDefinition> windows) =>
        _windows = windows;

    /// <summary>
    /// Returns true if alerting should be suppressed for a given interface/severity at a given moment.
    /// Defaults to <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    public bool IsSilenced(string interfaceId, string severity, DateTimeOffset? atTime = null)
    {
        var now = atTime ?? DateTimeOffset.UtcNow;

        // The first window that matches interface, severity and time silences; the order of
        // windows does not matter.
        foreach (var window in _windows)
        {
            if (!MatchesInterface(window, interfaceId)) continue;
            if (!MatchesSeverity(window, severity)) continue;
            if (!IsActiveAt(window, now)) continue;

            return true;
        }
        return false;
    }

    private static bool MatchesInterface(SilenceWindowDefinition window, string interfaceId) =>
        window.Interfaces.Count == 0 ||
        window.Interfaces.Any(i => i == "*" || string.Equals(i, interfaceId, StringComparison.OrdinalIgnoreCase));

    private static bool MatchesSeverity(SilenceWindowDefinition window, string severity) =>
        window.SuppressSeverities.Count == 0 ||
        window.SuppressSeverities.Any(s => string.Equals(s, severity, StringComparison.OrdinalIgnoreCase));

    /// <summary>Determines if the window is active, either by its fixed start/end range or by its recurring schedule.</summary>
    private static bool IsActiveAt(SilenceWindowDefinition window, DateTimeOffset now)
    {
        // A fixed range is half-open, start inclusive and end exclusive, and takes precedence over
        // any schedule on the same window.
        if (window.Start is not null && window.End is not null)
            return now >= window.Start.Value && now < window.End.Value;

        if (!string.IsNullOrEmpty(window.Schedule))
            return IsRecurringActive(window.Schedule, now);

        return false;
    }

    /// <summary>Recurring schedules (e.g., "Wed 02:00-04:00").
    /// Parses day-of-week + time range. Supports simple "Day HH:mm-HH:mm" format.</summary>
    private static bool IsRecurringActive(string schedule, DateTimeOffset now)
    {
        // Format: "Wed 02:00-04:00" or "Daily 22:00-06:00"
        var match = RecurringScheduleRegex().Match(schedule);
        if (!match.Success) return false;

        var dayPart = match.Groups[1].Value.ToUpperInvariant();
        var startTime = TimeOnly.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        var endTime = TimeOnly.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Schedules are checked against the time and day of the offset carried by now; UtcNow
        // gives UTC, not local time.
        var currentTime = TimeOnly.FromTimeSpan(now.TimeOfDay);

        // For a range crossing midnight, the part after midnight is checked against the previous
        // day, so "Wed 22:00-02:00" matches 00:00–02:00 on Thursday, not on Wednesday.
        // An end at or before the start wraps past midnight; an equal start and end silences a
        // full 24 hours from the start.
        if (endTime <= startTime)
            return (currentTime >= startTime && MatchesDay(dayPart, now.DayOfWeek))
                || (currentTime < endTime && MatchesDay(dayPart, (DayOfWeek)(((int)now.DayOfWeek + 6) % 7)));

        if (!MatchesDay(dayPart, now.DayOfWeek))
            return false;

        return currentTime >= startTime && currentTime < endTime;
    }

    /// <summary>
    /// Only three-letter day names and DAILY are accepted, in any case; anything else never
    /// matches.
    /// </summary>
    private static bool MatchesDay(string dayPart, DayOfWeek currentDay) => dayPart switch
    {
        "DAILY" => true,
        "MON" => currentDay == DayOfWeek.Monday,
        "TUE" => currentDay == DayOfWeek.Tuesday,
        "WED" => currentDay == DayOfWeek.Wednesday,
        "THU" => currentDay == DayOfWeek.Thursday,
        "FRI" => currentDay == DayOfWeek.Friday,
        "SAT" => currentDay == DayOfWeek.Saturday,
        "SUN" => currentDay == DayOfWeek.Sunday,
        _ => false
    };

    /// <summary>
    /// Hours are not range-checked here, so a time such as 25:00 makes TimeOnly.Parse throw.
    /// </summary>
    [GeneratedRegex(@"^(\w+)\s+(\d{2}:\d{2})-(\d{2}:\d{2})$")]
    private static partial Regex RecurringScheduleRegex();
}
