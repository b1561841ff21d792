namespace Belrorex.Core.Common.Types;

/// <summary>
/// <see cref="ITimeProvider"/> over the system clock.
/// </summary>
public sealed class SystemTimeProvider : ITimeProvider
{
    /// <inheritdoc />
    public DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow;
}
