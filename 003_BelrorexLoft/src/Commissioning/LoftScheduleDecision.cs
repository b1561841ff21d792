namespace Belrorex.Loft.Commissioning;

/// <summary>
/// A pure date/calendar decision about whether a commissioned sending lane may run now.
/// </summary>
public sealed record LoftScheduleDecision(
    LoftScheduleAction Action,
    string? Code,
    string? Detail,
    DateTimeOffset? NextEligibleAtUtc,
    int AuthorizedAssertionCount);
