namespace Belrorex.Loft.Flow;

/// <summary>
/// A weekday + hour bucket, read in the business time zone. Together with a <see cref="FlowKey"/>
/// it names one cell of a <see cref="FlowBaseline"/>.
/// </summary>
public readonly record struct FlowCell(DayOfWeek Day, int Hour)
{
    /// <summary>The cell a time already converted to business-local time falls in.</summary>
    public static FlowCell For(DateTime businessLocalTime) =>
        new(businessLocalTime.DayOfWeek, businessLocalTime.Hour);

    /// <summary>
    /// Day prints as its enum name, so (Tuesday, 7) reads "Tuesday 07:00".
    /// </summary>
    public override string ToString() => $"{Day} {Hour:00}:00";
}
