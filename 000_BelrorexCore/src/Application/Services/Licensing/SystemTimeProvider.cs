namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// <see cref="ITimeProvider"/> over the system clock.
/// </summary>
public sealed class SystemTimeProvider : ITimeProvider
{
    /// <inheritdoc />
    public DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow;
}
