/*
 * Immutable snapshot of today's usage, daily cap, remaining amount, reset time and level.
 */
namespace Belrorex.Bridge.Services.UsageMetering;

public record CapStatus(long UsedToday, int DailyCap, long Remaining, DateTime ResetsAt, CapLevel Level);
