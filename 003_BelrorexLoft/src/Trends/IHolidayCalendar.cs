/*
 * Contract to test dates for holidays, list a year's holidays, and add custom ones.
 */
namespace Belrorex.Loft.Trends;

public interface IHolidayCalendar
{
    bool IsHoliday(DateTime date);
    IReadOnlyList<DateTime> GetHolidays(int year);
    void AddCustomHoliday(DateTime date);
}
