/*
 * Holds one snapshot of overall status, whose counts and error rate must all be set when it is
 * built; only the last message time may be left unset.
 */
namespace Belrorex.Bridge.Contracts;

public record LoftStatusResponse
{
    public required string OverallStatus { get; init; }
    public required int ActiveInterfaces { get; init; }
    public required int StoppedInterfaces { get; init; }
    public required long TotalMessagesProcessed { get; init; }
    public required long TotalErrors { get; init; }
    public required double ErrorRate { get; init; }
    public required int RecentAlerts { get; init; }
    public DateTime? LastMessageAt { get; init; }
}
