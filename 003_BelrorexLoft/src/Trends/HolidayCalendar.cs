namespace Belrorex.Loft.Trends;

/// <summary>
/// Default holiday calendar with US federal holidays.
/// Customers with specialized calendars (hospitals, etc.) can extend this
/// by providing additional holiday dates.
/// </summary>
public class HolidayCalendar : IHolidayCalendar
{
    /// <summary>
    /// Stored as dates only, so any time-of-day part is ignored on lookup.
    /// </summary>
    private readonly HashSet<DateTime> _customHolidays = new();

    public HolidayCalendar(IEnumerable<DateTime>? customHolidays = null)
    {
        if (customHolidays is not null)
        {
            foreach (var d in customHolidays)
                _customHolidays.Add(d.Date);
        }
    }

    public bool IsHoliday(DateTime date)
    {
        var d = date.Date;
        // Federal dates are recomputed for the date's year on each call.
        return _customHolidays.Contains(d) || GetFederalHolidays(d.Year).Contains(d);
    }

    public IReadOnlyList<DateTime> GetHolidays(int year)
    {
        var holidays = new List<DateTime>(GetFederalHolidays(year));
        holidays.AddRange(_customHolidays.Where(d => d.Year == year));
        return holidays.Distinct().OrderBy(d => d).ToList();
    }

    public void AddCustomHoliday(DateTime date)
    {
        _customHolidays.Add(date.Date);
    }

    /// <summary>
    /// Fixed-date holidays use the calendar date itself, even when it falls on a weekend.
    /// </summary>
    private static HashSet<DateTime> GetFederalHolidays(int year) => new()
    {
        new DateTime(year, 1, 1),   // New Year's Day
        new DateTime(year, 7, 4),   // Independence Day
        new DateTime(year, 11, 11), // Veterans Day
        new DateTime(year, 12, 25), // Christmas Day
        GetNthWeekday(year, 1, DayOfWeek.Monday, 3),  // MLK Day (3rd Monday Jan)
        GetNthWeekday(year, 2, DayOfWeek.Monday, 3),  // Presidents Day (3rd Monday Feb)
        GetLastWeekday(year, 5, DayOfWeek.Monday),     // Memorial Day (last Monday May)
        GetNthWeekday(year, 9, DayOfWeek.Monday, 1),   // Labor Day (1st Monday Sep)
        GetNthWeekday(year, 10, DayOfWeek.Monday, 2),  // Columbus Day (2nd Monday Oct)
        GetNthWeekday(year, 11, DayOfWeek.Thursday, 4), // Thanksgiving (4th Thursday Nov)
    };

    private static DateTime GetNthWeekday(int year, int month, DayOfWeek dow, int n)
    {
        var first = new DateTime(year, month, 1);
        // Days from the 1st to the first matching weekday. For Nov 1 on Friday and Thursday: (4 -
        // 5 + 7) % 7 = 6, giving Nov 7, and the 4th is Nov 28.
        int diff = ((int)dow - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(diff + (n - 1) * 7);
    }

    private static DateTime GetLastWeekday(int year, int month, DayOfWeek dow)
    {
        var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        // Steps back from month end. For May 31 on Sunday and Monday: (0 - 1 + 7) % 7 = 6, giving
        // May 25.
        int diff = ((int)last.DayOfWeek - (int)dow + 7) % 7;
        return last.AddDays(-diff);
    }
}
