using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// <see cref="ITelemetrySink"/> that never forwards anything — it only counts
/// attempted sends. <see cref="ForwardingConfigured"/> is always <c>false</c>.
/// </summary>
public sealed class NoopTelemetrySink : ITelemetrySink
{
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, so concurrent sends never lose a
    /// count.
    /// </summary>
    private int _wouldHaveSent;

    /// <inheritdoc />
    public bool ForwardingConfigured => false;

    /// <summary>Count of sends the egress has allowed through to this sink.</summary>
    public int WouldHaveSentCount => Volatile.Read(ref _wouldHaveSent);

    /// <inheritdoc />
    public Task SendAsync(
        string distinctId, BelrorexTelemetryEvent evt, CancellationToken cancellationToken = default)
    {
        // The token is ignored and this never throws.
        Interlocked.Increment(ref _wouldHaveSent);
        return Task.CompletedTask;
    }
}
