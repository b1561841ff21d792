using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;

namespace Belrorex.Core.Application.Services.Intelligence.Runtime;

/// <summary>In-memory record of the last on-device AI generation.</summary>
public sealed class OllamaActivityMonitor : IOllamaActivityMonitor
{
    private readonly TimeProvider _time;
    private long _lastTicks;

    public OllamaActivityMonitor(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <inheritdoc />
    public DateTimeOffset? LastActivityUtc =>
        Interlocked.Read(ref _lastTicks) is var ticks and > 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    /// <inheritdoc />
    public void RecordActivity() => Interlocked.Exchange(ref _lastTicks, _time.GetUtcNow().UtcTicks);
}
