using System.Collections.Concurrent;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// The on-box ring buffer of telemetry events that <see cref="BackgroundTelemetryForwarder"/> drains.
/// When full, the oldest event is dropped to make room.
/// </summary>
public sealed class TelemetrySink : ITelemetrySink
{
    /// <summary>How many events the buffer holds.</summary>
    public const int Capacity = 1000;

    private readonly ConcurrentQueue<BufferedTelemetryEvent> _queue = new();

    /// <inheritdoc />
    public bool ForwardingConfigured => true;

    /// <inheritdoc />
    public Task SendAsync(string distinctId, BelrorexTelemetryEvent evt, CancellationToken cancellationToken = default)
    {
        _queue.Enqueue(new BufferedTelemetryEvent(distinctId, evt));
        while (_queue.Count > Capacity)
            _queue.TryDequeue(out _);
        return Task.CompletedTask;
    }

    /// <summary>Takes up to <paramref name="max"/> events off the buffer, oldest first.</summary>
    public IReadOnlyList<BufferedTelemetryEvent> Drain(int max)
    {
        var batch = new List<BufferedTelemetryEvent>();
        while (batch.Count < max && _queue.TryDequeue(out var item))
            batch.Add(item);
        return batch;
    }
}

/// <summary>An event waiting in the <see cref="TelemetrySink"/>.</summary>
public sealed record BufferedTelemetryEvent(string DistinctId, BelrorexTelemetryEvent Event);
