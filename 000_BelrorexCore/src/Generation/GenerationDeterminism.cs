namespace Belrorex.Core.Generation;

/// <summary>
/// Pins what makes a generation run repeatable: the same options with the same seed and clock
/// give the same messages.
/// </summary>
public static class GenerationDeterminism
{
    /// <summary>The version of the generation rules; a run replays identically only under the same one.</summary>
    public const int Version = 15;

    /// <summary>
    /// The options with <see cref="GenerationOptions.Seed"/> and <see cref="GenerationOptions.AsOf"/>
    /// set: the caller's, or a random seed and the current time (to the second).
    /// </summary>
    public static GenerationOptions ResolveRun(GenerationOptions options)
    {
        var now = DateTimeOffset.UtcNow;
        return options with
        {
            Seed = options.Seed ?? Random.Shared.Next(),
            AsOf = options.AsOf ?? new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, TimeSpan.Zero),
        };
    }
}
