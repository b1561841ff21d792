namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// Source of the current time, so time-dependent checks (cache and licence expiry) can be driven
/// by tests.
/// </summary>
public interface ITimeProvider
{
    /// <summary>The current time in UTC.</summary>
    DateTimeOffset GetUtcNow();
}
