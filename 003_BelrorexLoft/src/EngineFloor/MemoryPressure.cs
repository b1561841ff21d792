namespace Belrorex.Loft.EngineFloor;

/// <summary>Memory pressure: the used fraction, out-of-memory kills within the window and the time of
/// the last one. <see cref="OomKillsInWindow"/> observed with value 0 ("observed and nothing happened")
/// is distinct from <c>default(Observed&lt;int&gt;)</c> (not collected yet).</summary>
public sealed record MemoryPressure(
    Observed<double> UsedFraction,
    Observed<int> OomKillsInWindow,
    Observed<DateTimeOffset> LastOomKillAt)
{
    /// <summary>
    /// Each field is None (NotYetCollected), not Of(0), so an unpolled state never reads as "no
    /// kills observed".
    /// </summary>
    public static MemoryPressure Unknown { get; } = new(
        Observed<double>.None,
        Observed<int>.None,
        Observed<DateTimeOffset>.None);
}
